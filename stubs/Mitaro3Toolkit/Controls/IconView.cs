// Stands in for the Mitaro3Toolkit library: IconView, a tinted icon, written from the app's calls.
using System.Windows.Input;
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// An icon image file (Source) drawn in the Foreground colour. Command is only carried: the
    /// page header puts it into its own tap recognizer, and taps reach the view's recognizers.
    /// </summary>
    public class IconView : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(string), typeof(IconView), null);

        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create(nameof(Foreground), typeof(Color), typeof(IconView), Color.Default);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(IconView), null);

        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Color Foreground
        {
            get { return (Color)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
    }
}
