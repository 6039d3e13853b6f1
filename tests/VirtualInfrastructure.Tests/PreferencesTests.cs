/*
 * Checks that preferences stored through a NamedStringRepository folder are read back by a second
 * preferences object on the same folder, and which assignments notify listeners. The folder has a
 * unique name and is deleted in finally whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VirtualInfrastructure.Utils;
using VmomiSupport;
using Xunit;

namespace VirtualInfrastructure.Tests
{
   public class PreferencesTests
   {
      [Fact]
      public void PreferencesAreSavedAndReadBack()
      {
         string folder = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N"));
         try {
            var prefs = ServiceManager.NewUserPreferences(new NamedStringRepository(folder));
            var changed = new List<string>();
            prefs.ChangeListeners += (sender, key) => changed.Add(key);
            prefs["width"] = 640;
            prefs["title"] = "Hosts & <Clusters>";
            prefs["gone"] = true;
            // Setting an existing key to null notifies and removes it; nulling a key that was
            // never set notifies nothing, as the expected list shows.
            prefs["gone"] = null;
            prefs["never"] = null;
            Assert.Equal(new[] { "width", "title", "gone", "gone" }, changed.ToArray());

            var again = ServiceManager.NewUserPreferences(new NamedStringRepository(folder));
            // The value comes back as the int 640, and the title's & and angle brackets come back
            // unchanged.
            Assert.Equal(640, again["width"]);
            Assert.Equal("Hosts & <Clusters>", again["title"]);
            Assert.Null(again["gone"]);
            Assert.Throws<ArgumentException>(() => again[null] = 1);
         } finally {
            if (Directory.Exists(folder)) {
               Directory.Delete(folder, true);
            }
         }
      }
   }
}
