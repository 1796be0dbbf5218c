using System;
using System.Linq;
using SymeVex.License;
using SymeVex.Serialize;
using SymeVex.UIToolkit;
using SymeVex.Utility;
using UnityEngine;
using UnityEngine.UIElements;
using uOSC;

namespace SymeVex.Startup
{
    public static partial class MainScene
    {
        /// <summary>Settings, licence, dialogs and notices, menu bar, tempo, OSC and MIDI devices. The menus' items and
        /// the references to objects of later parts are set by BuildProject, before the first frame starts them.</summary>
        static partial void BuildSettingsAndControl()
        {
            var document = Document;
            // The document's panel settings, which the settings presenter copies to scale the UI.
            if (document.panelSettings == null) document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            var settings = Inactive("Settings");
            settings.AddComponent<SingletonClassFactory>();
            settings.AddComponent<LockFrameRate>();
            // Closing the window asks before the program quits. A check mode (--run-...) ends with its own exit code,
            // which the question would hold up with no one at the window.
            if (!Environment.GetCommandLineArgs().Any(arg => arg.StartsWith("--run-"))) settings.AddComponent<ExitConfirmationDialog>();

            var midi = Inactive("RtMidiMultiDevice");
            midi.AddComponent<RtMidiMultiDevice>();

            var oscObject = Inactive("OSCManager");
            var osc = Wire(oscObject.AddComponent<OSCManager>(),
                ("server", oscObject.AddComponent<uOscServer>()), ("client", oscObject.AddComponent<uOscClient>()));
            var monitor = Wire(oscObject.AddComponent<OSCMonitor>(), ("oscManager", osc));
            var monitorView = Wire(oscObject.AddComponent<OSCMonitorViewManager>(), ("oscMonitorView", View("OSCMonitor")));
            Wire(oscObject.AddComponent<OSCMonitorPresenter>(), ("oscMonitor", monitor), ("oscMonitorView", monitorView));

            var tempoObject = Inactive("GlobalTempo");
            // The presenter starts first: it builds the tempo window, whose buttons GlobalTempo registers for MIDI.
            var tempoPresenter = tempoObject.AddComponent<GlobalTempoPresenterUIToolkit>();
            var tempo = tempoObject.AddComponent<GlobalTempo>();
            var tap = Wire(tempoObject.AddComponent<GlobalTapTempo>(), ("globalTempo", tempo));
            var tempoView = Wire(tempoObject.AddComponent<GlobalTempoViewUIToolkit>(), ("globalTempoAssets", View("GlobalTempo")));
            Wire(tempo, ("globalTapTempo", tap), ("tempoView", tempoView));
            Wire(tempoPresenter, ("globalTempo", tempo), ("globalTapTempo", tap), ("globalTempoView", tempoView));

            var license = Inactive("LicenseManager");
            license.AddComponent<LicenseManager>();

            var dialogs = Inactive("DialogManager");
            Wire(dialogs.AddComponent<DialogManager>(), ("uiDocument", document));
            var notices = Inactive("NotificationManager");
            Wire(notices.AddComponent<NotificationManager>(), ("uiDocument", document));
            var terms = Inactive("TermsDialog");
            Wire(terms.AddComponent<TermsDialog>(), ("uiDocument", document), ("termsTextAsset", Resources.Load<TextAsset>("Terms")));
            var licenseDialog = Inactive("LicenseDialogManager");
            Wire(licenseDialog.AddComponent<LicenseDialogManager>(), ("uiDocument", document));

            var menu = Inactive("MenuBarController");
            var menuBar = Wire(menu.AddComponent<MenuBarController>(), ("uiDocument", document),
                ("menuBarStyleSheet", ScriptableObject.CreateInstance<StyleSheet>()));
            Wire(menu.AddComponent<MinimizedWindowManager>(), ("menuBarController", menuBar));

            var settingView = Inactive("GlobalSetting");
            var view = Wire(settingView.AddComponent<GlobalSettingViewUIToolkit>(),
                ("uiDocument", document), ("globalSetting", View("GlobalSetting")));
            Wire(settingView.AddComponent<GlobalSettingPresenterUIToolkit>(), ("oscManager", osc), ("view", view), ("uiDocument", document));

            var version = Inactive("BuildVersionChecker");
            Wire(version.AddComponent<BuildVersionChecker>(), ("currentVersionData", Resources.Load<BuildVersionData>("BuildVersionData")));

            foreach (var go in new[] { settings, midi, oscObject, tempoObject, license, dialogs, notices, terms, licenseDialog, menu, settingView, version })
                go.SetActive(true);
        }
    }
}
