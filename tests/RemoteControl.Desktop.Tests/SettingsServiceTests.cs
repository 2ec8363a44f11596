using System;
using System.IO;
using System.Linq;
using RemoteControl.Desktop.Models;
using RemoteControl.Desktop.Services;
using Xunit;

namespace RemoteControl.Desktop.Tests
{
    public class SettingsServiceTests
    {
        private static readonly string SettingsFile = Path.Combine(SettingsService.SettingsDirectory, "settings.json");

        public SettingsServiceTests()
        {
            Assert.StartsWith(Path.GetTempPath(), SettingsService.SettingsDirectory);
            Directory.CreateDirectory(SettingsService.SettingsDirectory);
            File.Delete(SettingsFile);
        }

        [Fact]
        public void SavedSettingsAndShortcutsAreLoadedBack()
        {
            var service = new SettingsService();
            var settings = service.Settings;
            settings.Port = 9123;
            settings.AutoStart = true;
            settings.RequireVerificationCode = false;
            settings.StartWithWindows = true;
            settings.MinimizeToTray = true;
            settings.PreserveClipboardTextAfterSend = true;
            settings.OpenFolderAfterUpload = true;
            settings.FileUploadPath = "/tmp/上传";
            settings.CurrentVerificationCode = "4321";
            settings.CustomShortcuts.Add(new CustomShortcut { Name = "刷新", Keys = "f5", Description = "刷新页面", IsEnabled = false });
            AppSettings? changed = null;
            service.SettingsChanged += s => changed = s;

            service.SaveSettings();
            var loaded = new SettingsService().Settings;

            Assert.Same(settings, changed);
            Assert.Equal((9123, true, false, true, true, true, true, "/tmp/上传"),
                (loaded.Port, loaded.AutoStart, loaded.RequireVerificationCode, loaded.StartWithWindows, loaded.MinimizeToTray,
                 loaded.PreserveClipboardTextAfterSend, loaded.OpenFolderAfterUpload, loaded.FileUploadPath));
            Assert.Equal("", loaded.CurrentVerificationCode);
            var shortcut = Assert.Single(loaded.CustomShortcuts);
            Assert.Equal(("刷新", "f5", "刷新页面", false), (shortcut.Name, shortcut.Keys, shortcut.Description, shortcut.IsEnabled));
        }

        [Fact]
        public void MissingOrBrokenFileGivesDefaults()
        {
            foreach (var content in new[] { null, "{ \"Port\": " })
            {
                if (content != null) File.WriteAllText(SettingsFile, content);

                var settings = new SettingsService().Settings;

                Assert.Equal((8080, false, true, false, false, false, false, AppSettings.DefaultUploadPath),
                    (settings.Port, settings.AutoStart, settings.RequireVerificationCode, settings.StartWithWindows, settings.MinimizeToTray,
                     settings.PreserveClipboardTextAfterSend, settings.OpenFolderAfterUpload, settings.FileUploadPath));
                Assert.Empty(settings.CustomShortcuts);
            }
            Assert.EndsWith(Path.Combine("Downloads", "RemoteControl"), AppSettings.DefaultUploadPath);
        }

        [Fact]
        public void ResetToDefaultsKeepsTheSameObjectItsShortcutsAndItsCode()
        {
            var service = new SettingsService();
            var settings = service.Settings;
            settings.InitializeDefaultShortcuts();
            settings.CustomShortcuts.Add(new CustomShortcut { Name = "刷新", Keys = "f5" });
            var shortcuts = settings.CustomShortcuts.ToList();
            settings.Port = 9123;
            settings.RequireVerificationCode = false;
            settings.FileUploadPath = "";
            settings.CurrentVerificationCode = "4321";
            var shownChanges = 0;
            settings.PropertyChanged += (s, e) => shownChanges++;
            AppSettings? changed = null;
            service.SettingsChanged += s => changed = s;

            service.ResetToDefaults();

            Assert.Same(settings, service.Settings);
            Assert.Same(settings, changed);
            Assert.Equal(3, shownChanges);
            Assert.Equal((8080, true, AppSettings.DefaultUploadPath), (settings.Port, settings.RequireVerificationCode, settings.FileUploadPath));
            Assert.Equal("4321", settings.CurrentVerificationCode);
            Assert.Equal(shortcuts, settings.CustomShortcuts);
            Assert.Equal(8080, new SettingsService().Settings.Port);
        }

        [Fact]
        public void DefaultShortcutsFillOnlyAnEmptyListAndResetRefillsTheSameCollection()
        {
            var service = new SettingsService();
            var settings = service.Settings;
            settings.InitializeDefaultShortcuts();
            var defaults = settings.CustomShortcuts.Select(s => s.Keys).ToList();
            Assert.Contains("ctrl+c", defaults);
            Assert.All(settings.CustomShortcuts, s => Assert.True(s.IsSystemShortcut && s.IsEnabled));

            settings.CustomShortcuts.RemoveAt(0);
            settings.CustomShortcuts.Add(new CustomShortcut { Name = "刷新", Keys = "f5" });
            service.SaveSettings();
            var loaded = new SettingsService().Settings;
            loaded.InitializeDefaultShortcuts();
            var saved = settings.CustomShortcuts.Select(s => s.Keys).ToList();
            Assert.Equal(saved, loaded.CustomShortcuts.Select(s => s.Keys));

            var collection = loaded.CustomShortcuts;
            var collectionChanges = 0;
            collection.CollectionChanged += (s, e) => collectionChanges++;
            loaded.ResetShortcutsToDefault();

            Assert.Same(collection, loaded.CustomShortcuts);
            Assert.True(collectionChanges > 0);
            Assert.Equal(defaults, loaded.CustomShortcuts.Select(s => s.Keys));
        }
    }
}
