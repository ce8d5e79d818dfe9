/*
 * Adds a ZendeZo tab to the AutoCAD ribbon with three panels of large buttons, each of which runs
 * an AutoCAD command by name when clicked. If the ribbon does not exist yet, building waits for
 * the component manager's item-initialized event. Every change of the current workspace triggers
 * another build. Build returns early while the tab is still present, so repeated calls add no
 * duplicate tab. Icons are read from embedded PNG resources, and a missing one leaves the button
 * without an image.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;

namespace ZendeZo.AutoCAD
{
    /// <summary>Builds the "ZendeZo" tab once the ribbon is ready and rebuilds it when the workspace changes.</summary>
    internal static class Ribbon
    {
        /// <summary>
        /// Build looks the tab up by this id to decide whether it already exists.
        /// </summary>
        private const string TabId = "ZENDEZO_TAB";

        public static void AddWhenReady()
        {
            if (ComponentManager.Ribbon != null) Build(); else ComponentManager.ItemInitialized += OnInit;
            // Build runs on every workspace change; the FindTab check in Build makes it a no-op
            // when the tab is still there.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += (s, e) => { if (string.Equals(e.Name, "WSCURRENT", System.StringComparison.OrdinalIgnoreCase)) Build(); };
        }

        private static void OnInit(object sender, RibbonItemEventArgs e)
        {
            if (ComponentManager.Ribbon == null) return;
            // Unsubscribes on the first call that finds the ribbon, so later item events no longer
            // reach Build.
            ComponentManager.ItemInitialized -= OnInit;
            Build();
        }

        private static void Build()
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null || ribbon.FindTab(TabId) != null) return;
            var tab = new RibbonTab { Title = "ZendeZo", Id = TabId };
            ribbon.Tabs.Add(tab);

            var create = new RibbonPanelSource { Title = "AI drafter" };
            create.Items.Add(Button("Sketch\nto CAD", "SKETCH2CAD", "sketch", "Image to DWG: turn a sketch, photo or plan image into a layered, dimensioned CAD floor plan."));
            create.Items.Add(Button("Text\nto CAD", "AIPLAN", "text", "Describe a building; the AI drafter draws the floor plan."));
            create.Items.Add(Button("ZendeZo\ndialog", "ZENDEZO", "chat", "Image and description together, units, account."));
            tab.Panels.Add(new RibbonPanel { Source = create });

            var mine = new RibbonPanelSource { Title = "Projects" };
            mine.Items.Add(Button("My\nprojects", "ZENDEZOOPEN", "open", "Insert one of your ZendeZo drawings (latest version)."));
            mine.Items.Add(Button("Open in\nbrowser", "ZENDEZOWEB", "web", "Change a drawing by chat, see it in 3D, render it."));
            tab.Panels.Add(new RibbonPanel { Source = mine });

            var account = new RibbonPanelSource { Title = "Account" };
            account.Items.Add(Button("Sign in", "ZENDEZOLOGIN", "user", "Sign in to ZendeZo in your browser."));
            account.Items.Add(Button("Sign out", "ZENDEZOLOGOUT", "logout", "Sign out of ZendeZo on this computer."));
            tab.Panels.Add(new RibbonPanel { Source = account });
        }

        /// <summary>
        /// Icon names get a size suffix: icon "sketch" loads the resources ending in "sketch32.png"
        /// and "sketch16.png". The command name travels as CommandParameter and is read back by
        /// Run.
        /// </summary>
        private static RibbonButton Button(string text, string command, string icon, string tip)
        {
            return new RibbonButton
            {
                Text = text, ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large, Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = Image(icon + "32"), Image = Image(icon + "16"), ToolTip = tip,
                CommandParameter = command, CommandHandler = new Run(),
            };
        }

        private static System.Windows.Media.Imaging.BitmapImage Image(string name)
        {
            try
            {
                var s = typeof(Ribbon).Assembly.GetManifestResourceStream("ZendeZo.AutoCAD.Icons." + name + ".png");
                if (s == null) return null;
                var img = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                // immutable so it can be shared across threads.
                img.BeginInit(); img.StreamSource = s; img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.EndInit(); img.Freeze();
                return img;
            }
            catch { return null; /* a missing icon must not hide the button */ }
        }

        private class Run : System.Windows.Input.ICommand
        {
            public event System.EventHandler CanExecuteChanged;
            public bool CanExecute(object p) => true;
            /// <summary>
            /// Expects the clicked RibbonButton as its parameter; with no active document or any
            /// other parameter type, nothing runs.
            /// </summary>
            public void Execute(object p)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // For SKETCH2CAD the string sent is two cancel characters, "_SKETCH2CAD" and a
                // space. The underscore asks for the global command name, and the trailing space
                // acts as Enter.
                if (doc != null && p is RibbonButton rb)
                    // Leave any in-progress command first (ESC), then run the ribbon's.
                    doc.SendStringToExecute("\u0003\u0003_" + rb.CommandParameter + " ", true, false, true);
            }
        }
    }
}
