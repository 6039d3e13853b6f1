using System.Collections.Generic;

using VirtualInfrastructure;

using static Vmomi.Core.PropertyCollector;

namespace VmomiSupport
{
	public partial class VcExtensionManager
	{
		/// <summary>
		/// Applies the changes of the extension manager's extension list to the known extensions.
		/// A whole new list replaces them: keys no longer listed are reported removed, and new or
		/// changed extensions updated. An element change adds, replaces or removes one extension by
		/// its key. Listeners are told once per batch, and only when something changed.
		/// </summary>
		void OnUpdates(FilterUpdateArray fUpdates)
		{
			PropertyPath listPath = VmomiSupport.MetaTypes.Vmomi.ExtensionManager.PropertyPath.ExtensionList;
			List<global::Vmomi.Extension> updated = new List<global::Vmomi.Extension>();
			List<string> removed = new List<string>();

			lock (mExtensions)
			{
				foreach (FilterUpdate fUpdate in fUpdates)
				{
					foreach (ObjectUpdate oUpdate in fUpdate.ObjectSet)
					{
						foreach (Change change in oUpdate.ChangeSet)
						{
							if (change.Name == listPath)
							{
								Dictionary<string, global::Vmomi.Extension> newList =
									new Dictionary<string, global::Vmomi.Extension>();
								global::Vmomi.ExtensionArray extensions = change.Val as global::Vmomi.ExtensionArray;
								if (extensions != null)
									foreach (global::Vmomi.Extension extension in extensions)
										newList[extension.Key] = extension;

								foreach (string key in mExtensions.Keys)
									if (!newList.ContainsKey(key))
										removed.Add(key);

								foreach (global::Vmomi.Extension extension in newList.Values)
								{
									global::Vmomi.Extension known;
									if (!mExtensions.TryGetValue(extension.Key, out known) || !known.IsEquivalent(extension))
										updated.Add(extension);
								}

								mExtensions.Clear();
								foreach (KeyValuePair<string, global::Vmomi.Extension> entry in newList)
									mExtensions.Add(entry.Key, entry.Value);
							}
							else if (change.Name.Super == listPath && change.Name.ArrayKey != null)
							{
								string key = change.Name.ArrayKey;
								global::Vmomi.Extension extension = change.Val as global::Vmomi.Extension;
								if (change.Op_ == Change.Op.remove || change.Op_ == Change.Op.indirectRemove)
								{
									if (mExtensions.Remove(key))
										removed.Add(key);
								}
								else if (extension != null)
								{
									mExtensions[key] = extension;
									updated.Add(extension);
								}
							}
						}
					}
				}
			}

			if ((updated.Count > 0 || removed.Count > 0) && mChangeListeners != null)
				mChangeListeners(this, updated, removed);
		}
	}
}
