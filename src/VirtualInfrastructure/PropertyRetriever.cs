/*
 * Reads one property of one managed object through a property collector, either blocking or by
 * callback. Both InvokePropertyGet overloads build the same single-object, single-path filter with
 * GetPropertySpec, then pass the collector's reply to GetPropertyValue, which turns it into
 * nothing, a fault or a value. The blocking path throws that fault. The callback path creates a
 * PropertyRetriever holding the service, the pending invocation and the expected type, so that
 * OnRetrieveProperties can fill in the invocation and fire its callback when the reply arrives.
 */
using System;
using Vmomi;

namespace VirtualInfrastructure
{
	internal class PropertyRetriever
	{
		/// <summary>
		/// Outcome of reading a reply: Value holds the property, which may be null, and Error holds
		/// a missing-property fault. A null PropertyGetResult itself means the reply carried no
		/// property at all.
		/// </summary>
		private class PropertyGetResult
		{
			public PropertyGetResult()
			{
			}

			public PropertyGetResult(object value)
			{
				Value = value;
			}
			
			public PropertyGetResult(MethodFault exp)
			{
				Error = exp;
			}
			
			public readonly object Value;
			public readonly MethodFault Error;
		}
		
		/// <summary>
		/// Per-request state read by OnRetrieveProperties; all three are set once in the
		/// constructor and never changed afterwards.
		/// </summary>
		private PropertyInvocationImpl _invocation;
		private Type _expectedType; 
		private VmomiSupport.Service _service;
		
		private PropertyRetriever(VmomiSupport.Service s, PropertyInvocationImpl pi, Type expectedType)
		{
			this._invocation = pi;
			this._expectedType = expectedType;
			this._service = s;
		}
				
		/// <summary>
		/// Blocking read that returns null when the reply is empty or carries no property, and
		/// throws the first missing-property fault. Otherwise it returns the value, which for a
		/// DataObject-typed path may be a fresh empty instance in place of null.
		/// </summary>
		public static object InvokePropertyGet(Vmomi.Core.PropertyCollector pc, ManagedObject mo, PropertyPath pp)
		{
			Vmomi.Core.PropertyCollector.FilterSpecArray filterSpec = GetPropertySpec(mo, pp);

			// get the values back
			Vmomi.Core.PropertyCollector.ObjectContentArray content = pc.RetrieveContents(filterSpec);
			PropertyGetResult value = GetPropertyValue(mo.Service, content, pp.PropertyType);
			if (value == null)
			{
				return null;
			}

			if (value.Error != null)
			{
				throw value.Error;
			}
			
			return value.Value;
		}

		/// <summary>
		/// Non-blocking read that returns the invocation at once. The handler h is attached before
		/// the request is sent, and it runs after OnRetrieveProperties has set either Error or
		/// ReturnValue.
		/// </summary>
		public static PropertyInvocation InvokePropertyGet(PropertyInvocationReturnHandler h, Vmomi.Core.PropertyCollector pc, ManagedObject mo, PropertyPath pp)
		{
			Vmomi.Core.PropertyCollector.FilterSpecArray filterSpec = GetPropertySpec(mo, pp);

			PropertyInvocationImpl invocation = new PropertyInvocationImpl();
			invocation.PropertyPath = pp;
			invocation.Target = mo;
			invocation.Completed += h;

			// get the values back
			PropertyRetriever retriever = new PropertyRetriever(mo.Service, invocation, pp.PropertyType);
			pc.RetrieveContents(filterSpec, new MethodInvocationReturnHandler(retriever.OnRetrieveProperties));
			return invocation;
		}

		/// <summary>
		/// Builds a filter that selects exactly the path pp on the object mo, with the property
		/// type taken from mo's runtime type. The single FilterSpec is wrapped in an array because
		/// RetrieveContents is called with a FilterSpecArray.
		/// </summary>
		public static Vmomi.Core.PropertyCollector.FilterSpecArray GetPropertySpec(ManagedObject mo, PropertyPath pp)
		{
			// construct the objects spec - make an object situated at the instance
			// of mo, and don't skip this level of the path
			Vmomi.Core.PropertyCollector.ObjectSpec os = Vmomi.Core.PropertyCollector.ObjectSpec.NewInstance();
			os.Obj = mo;
			os.Skip = false;

			// construct the property spec - this is how we select the property
			// to get back
			Vmomi.Core.PropertyCollector.PropertySpec ps = Vmomi.Core.PropertyCollector.PropertySpec.NewInstance();
			ps.All = false;
			ps.PathSet.Append(pp);
			ps.Type = mo.GetType();

			// construct the filterspec that ties together the property and the objects 
			// spec
			Vmomi.Core.PropertyCollector.FilterSpec filterSpec = Vmomi.Core.PropertyCollector.FilterSpec.NewInstance();
			filterSpec.ObjectSet.Append(os);
			filterSpec.PropSet.Append(ps);
			
			Vmomi.Core.PropertyCollector.FilterSpecArray filterSpecs = new Vmomi.Core.PropertyCollector.FilterSpecArray();
			filterSpecs.Append(filterSpec);
			
			return filterSpecs;
		}
		
		/// <summary>
		/// Looks only at the first ObjectContent, which matches the single object the filter names.
		/// A null or empty content array yields null.
		/// </summary>
		private static PropertyGetResult GetPropertyValue(VmomiSupport.Service service, Vmomi.Core.PropertyCollector.ObjectContentArray content, Type expectedType)
		{
			if (content == null || content.Count == 0)
			{
				return null;
			}

			Vmomi.Core.PropertyCollector.MissingPropertyArray mps = content[0].MissingSet;
			// Every missing property is traced, but only the first one's fault is returned. With
			// two missing paths, the caller sees the fault of mps[0], and the second appears only
			// in the log.
			if (mps.Count > 0)
			{
				for (int i = 0; i < mps.Count; i++)
				{
					Vmomi.Core.PropertyCollector.MissingProperty mp = mps[i];
					string msg = string.Format("Missing property: {0}.{1}", content[0].Obj, mp.Path);
					service.Log.Trace(msg, mp.Fault);
				}
				
				return new PropertyGetResult(mps[0].Fault);
			}
			
			Vmomi.DynamicPropertyArray dpa = content[0].PropSet;
			// An object with neither missing nor returned properties also yields null, which both
			// callers turn into a null result rather than an error.
			if (dpa == null || dpa.Count == 0)
			{
				return null;
			}
			
			
			// only need one - there is only one property
			object o = dpa[0].Val;
			// A null DataObject value is replaced by a new empty instance of the expected type, so
			// callers can read its members without a null check. Null values of any other type
			// stay null.
			if (o == null && typeof(DataObject).IsAssignableFrom(expectedType))
			{
				o = DataObject.New(expectedType);
			}
			
			return new PropertyGetResult(o);
		}

		private void OnRetrieveProperties(MethodInvocation mi)
		{
			Vmomi.Core.PropertyCollector.ObjectContentArray contnt = ((Invocation)mi).ReturnValue as Vmomi.Core.PropertyCollector.ObjectContentArray;
			// A failure of the call itself takes priority over the reply's content, and in that
			// case ReturnValue is left unset.
			if (((Invocation)mi).Error != null)
			{
				this._invocation.Error = ((Invocation)mi).Error;
			}
			else
			{
				PropertyGetResult value = GetPropertyValue(this._service, contnt, this._expectedType);
				if (value == null)
				{
					this._invocation.ReturnValue = null;
				}
				else if (value.Error != null)
				{
					this._invocation.Error = value.Error;	
				}
				else
				{
					this._invocation.ReturnValue = value.Value;
				}
			}
			
			// Runs on every branch, so the handler attached in InvokePropertyGet fires after each
			// reply, whether it succeeded or failed.
			this._invocation.InvokeCallback();
		}
	}
}
