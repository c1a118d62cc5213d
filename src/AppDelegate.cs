/*
 * Sets up the menu bar and the one main window at launch, then passes menu and Dock actions on to
 * that window. The window reports back two things. One is whether an update check is running,
 * which enables or disables the Check for Updates item. The other is the page language, which
 * rebuilds the whole menu in English or Arabic.
 */
using AppKit;
using Foundation;

namespace Sybelor;

[Register("AppDelegate")]
sealed class AppDelegate : NSApplicationDelegate
{
    MainWindow? main;
    /// <summary>
    /// Kept outside the menu because BuildMenu makes a new updateItem each time, and it must start
    /// with the right enabled state if a rebuild happens during a check.
    /// </summary>
    bool updateBusy;
    NSMenuItem? updateItem;

    public override void DidFinishLaunching(NSNotification notification)
    {
        NSApplication.SharedApplication.MainMenu = BuildMenu();
        main = new MainWindow();
        // The flag is stored first and then applied to whatever item the current menu holds, so a
        // later rebuild reads the same value.
        main.UpdateBusyChanged += busy =>
        {
            updateBusy = busy;
            if (updateItem != null)
                updateItem.Enabled = !busy;
        };
        main.LanguageKnown += lang =>
        {
            // Any language other than "ar" folds to "en" (for example "fr" becomes "en"), so only
            // a real switch between the two rebuilds the menu; a repeated language does nothing.
            lang = lang == "ar" ? "ar" : "en";
            if (lang != menuLang)
            {
                menuLang = lang;
                NSApplication.SharedApplication.MainMenu = BuildMenu();
            }
        };
        // main is read when the callback fires, so a show request does nothing while main is null.
        SingleInstance.ListenForShow(() => main?.Show());

        // Brings the app to the front at launch even if another app is active.
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
    }

    /// <summary>
    /// The exported selector names must match the ones BuildMenu passes to its items, since AppKit
    /// dispatches by selector to the Target set there.
    /// </summary>
    [Export("checkForUpdates:")]
    public void CheckForUpdates(NSObject sender) => main?.CheckForUpdatesFromMenu();

    [Export("openSettings:")]
    public void OpenSettings(NSObject sender) => main?.OpenSettings();

    /// <summary>Dock icon came back while the window was away.</summary>
    public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
    {
        // Returning true lets AppKit carry on with its usual reopen handling after the window is
        // shown.
        main?.Show();
        return true;
    }

    /// <summary>Quit rather than linger as a Dock item without a window.</summary>
    public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => true;

    /// <summary>Drop the movie before the process goes.</summary>
    public override void WillTerminate(NSNotification notification) => main?.Shutdown();
    // A menu bar is what makes ⌘Q, ⌘C and fullscreen work from an app bundle.
    string menuLang = "en";

    /// <summary>
    /// Builds a fresh menu bar in menuLang on every call, and T picks the Arabic or English label.
    /// Items with Target = this go to this delegate; items without a target travel the responder
    /// chain, so hide: or terminate: reach NSApplication and cut: reaches the focused field.
    /// </summary>
    NSMenu BuildMenu()
    {
        bool ar = menuLang == "ar";
        string T(string en, string arabic) => ar ? arabic : en;
        var bar = new NSMenu();

        // Automatic enabling is off, so the Enabled value set on updateItem stays as set rather
        // than being recomputed by menu validation.
        var app = new NSMenu("SYBELOR") { AutoEnablesItems = false };
        app.AddItem(new NSMenuItem(T("About SYBELOR", "حول SYBELOR"), new ObjCRuntime.Selector("orderFrontStandardAboutPanel:"), ""));
        // Replacing the field on each build makes the UpdateBusyChanged handler touch the item in
        // the menu now shown, not one from an earlier menu.
        updateItem = new NSMenuItem(T("Check for Updates…", "التحقق من وجود تحديثات…"), new ObjCRuntime.Selector("checkForUpdates:"), "")
        {
            Target = this,
            Enabled = !updateBusy,
        };
        app.AddItem(updateItem);
        app.AddItem(NSMenuItem.SeparatorItem);
        app.AddItem(new NSMenuItem(T("Settings…", "الإعدادات…"), new ObjCRuntime.Selector("openSettings:"), ",") { Target = this });
        app.AddItem(NSMenuItem.SeparatorItem);
        app.AddItem(new NSMenuItem(T("Hide SYBELOR", "إخفاء SYBELOR"), new ObjCRuntime.Selector("hide:"), "h"));
        // Shares "h" with Hide SYBELOR; the added Option modifier turns this one into ⌘⌥H.
        var others = new NSMenuItem(T("Hide Others", "إخفاء الآخرين"), new ObjCRuntime.Selector("hideOtherApplications:"), "h")
        {
            KeyEquivalentModifierMask = NSEventModifierMask.CommandKeyMask | NSEventModifierMask.AlternateKeyMask,
        };
        app.AddItem(others);
        app.AddItem(new NSMenuItem(T("Show All", "إظهار الكل"), new ObjCRuntime.Selector("unhideAllApplications:"), ""));
        app.AddItem(NSMenuItem.SeparatorItem);
        app.AddItem(new NSMenuItem(T("Quit SYBELOR", "إنهاء SYBELOR"), new ObjCRuntime.Selector("terminate:"), "q"));
        bar.AddItem(new NSMenuItem("SYBELOR") { Submenu = app });

        // Copy and paste in a text field reach it through the first responder.
        var edit = new NSMenu(T("Edit", "تحرير"));
        edit.AddItem(new NSMenuItem(T("Undo", "تراجع"), new ObjCRuntime.Selector("undo:"), "z"));
        // The uppercase "Z" makes the shortcut ⌘⇧Z, apart from Undo's ⌘Z.
        edit.AddItem(new NSMenuItem(T("Redo", "إعادة"), new ObjCRuntime.Selector("redo:"), "Z"));
        edit.AddItem(NSMenuItem.SeparatorItem);
        edit.AddItem(new NSMenuItem(T("Cut", "قص"), new ObjCRuntime.Selector("cut:"), "x"));
        edit.AddItem(new NSMenuItem(T("Copy", "نسخ"), new ObjCRuntime.Selector("copy:"), "c"));
        edit.AddItem(new NSMenuItem(T("Paste", "لصق"), new ObjCRuntime.Selector("paste:"), "v"));
        edit.AddItem(new NSMenuItem(T("Select All", "تحديد الكل"), new ObjCRuntime.Selector("selectAll:"), "a"));
        bar.AddItem(new NSMenuItem(T("Edit", "تحرير")) { Submenu = edit });

        var view = new NSMenu(T("View", "عرض"));
        // Control plus Command gives ⌃⌘F.
        var full = new NSMenuItem(T("Enter Full Screen", "الدخول إلى ملء الشاشة"), new ObjCRuntime.Selector("toggleFullScreen:"), "f")
        {
            KeyEquivalentModifierMask = NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ControlKeyMask,
        };
        view.AddItem(full);
        bar.AddItem(new NSMenuItem(T("View", "عرض")) { Submenu = view });

        var window = new NSMenu(T("Window", "نافذة"));
        window.AddItem(new NSMenuItem(T("Minimize", "تصغير"), new ObjCRuntime.Selector("performMiniaturize:"), "m"));
        window.AddItem(new NSMenuItem(T("Zoom", "تكبير"), new ObjCRuntime.Selector("performZoom:"), ""));
        bar.AddItem(new NSMenuItem(T("Window", "نافذة")) { Submenu = window });
        // Registering this menu as the Windows menu lets AppKit list the open windows in it.
        NSApplication.SharedApplication.WindowsMenu = window;
        return bar;
    }
}
