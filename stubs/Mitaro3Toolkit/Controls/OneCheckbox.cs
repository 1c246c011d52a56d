// Stands in for the Mitaro3Toolkit library: OneCheckbox, written from the app's calls.
using System;
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// A tap on the box toggles IsChecked and then raises OnCheckedToggled. Setting IsChecked in
    /// code or through a binding raises nothing, so handlers may set it themselves.
    /// </summary>
    public class OneCheckbox : CheckBox
    {
        public event EventHandler OnCheckedToggled;

        public OneCheckbox()
        {
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (sender, e) =>
            {
                IsChecked = !IsChecked;
                OnCheckedToggled?.Invoke(this, EventArgs.Empty);
            };
            GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
