/*
 * Switches the language the application shows. A combo box is filled from L.getList, and on a user
 * choice apply loads the code into L.i, stores it in App.setting and saves it, then asks every
 * open ILocalizable window to redraw its text. hookMessageBox registers one class-wide handler so
 * every wMessageBox takes its button labels from L.i when it loads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace ZensaTor
{
    public static class LanguageSwitch
    {
        public static void attach(ComboBox comboBox)
        {
            var items = L.getList();
            if (items.Count == 0)
            {
                // With nothing to choose from, the selector is hidden rather than shown empty.
                comboBox.Visibility = Visibility.Collapsed;
                return;
            }
            comboBox.DisplayMemberPath = "text";
            comboBox.SelectedValuePath = "code";
            comboBox.ItemsSource = items;
            // Set before the handler is attached, so the initial selection does not trigger apply.
            comboBox.SelectedValue = L.i.code;
            comboBox.SelectionChanged += (_, _) =>
            {
                if (comboBox.SelectedValue is string code)
                {
                    apply(code);
                }
            };
        }

        public static void apply(string code)
        {
            // Re-selecting the current code does nothing, which avoids a reload, a save and a
            // repaint.
            if (code == L.i.code)
            {
                return;
            }

            L.i.load(code);
            App.setting.language = code;
            App.setting.save();

            // Open windows rebuild the words they drew when the language changed.
            foreach (ILocalizable window in Application.Current.Windows.OfType<ILocalizable>().ToList())
            {
                try
                {
                    window.applyLanguage();
                }
                catch (Exception e)
                {
                    wLogger.log(e, "[L] Failed to repaint a window. (" + window.GetType().Name + ")");
                }
            }
            wLogger.log("[L] Language changed. (code=" + code + ")");
        }

        /// Sets the message box button labels in the current language when a wMessageBox is loaded.
        public static void hookMessageBox()
        {
            EventManager.RegisterClassHandler(typeof(wMessageBox), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                wMessageBox box = (wMessageBox)sender;
                box.okButton.Content = L.i["MsgBox_Ok"];
                box.yesButton.Content = L.i["MsgBox_Yes"];
                box.noButton.Content = L.i["MsgBox_No"];
                box.cancelButton.Content = L.i["MsgBox_Cancel"];
            }));
        }
    }
}
