/*
 * Holds one installable app as a bindable item for WPF cards. The IsChecked and IsInstalled
 * setters raise PropertyChanged for themselves and for the computed display properties that depend
 * on them, so bound cards redraw. Icon loading assigns IconBitmap directly, which raises nothing,
 * so NotifyIconChanged must be called afterwards.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace ModemInstaller
{
    public class AppEntry : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name        { get; set; } = "";
        public string Description { get; set; } = "";
        public string? Icon       { get; set; }
        public string Color       { get; set; } = "#5865f2";
        public string Initial     { get; set; } = "?";
        public string InitialColor { get; set; } = "White";
        public string SubDir      { get; set; } = "";
        public string ExeUrl      { get; set; } = "";
        public string ExeName     { get; set; } = "";
        public bool Disabled         { get; set; }
        public bool RunAfterInstall  { get; set; }

        private bool _checked;
        public bool IsChecked
        {
            get => _checked;
            set
            {
                // A disabled entry ignores every assignment, keeping its current value and raising
                // no notification.
                if (Disabled) return;
                _checked = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                // CardBackground is computed from IsChecked, so it must be announced too or the
                // card colour stays stale.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CardBackground)));
            }
        }

        private bool _installed;
        public bool IsInstalled
        {
            get => _installed;
            set
            {
                _installed = value;
                // The computed card properties are announced after the field changes so bindings
                // re-read the new state.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsInstalled)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CardBackground)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CardOpacity)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DeleteVisibility)));
            }
        }

        /// <summary>
        /// Disabled raises no notice of its own; this value refreshes when bindings first read it
        /// or when IsInstalled changes.
        /// </summary>
        public double CardOpacity => Disabled ? 0.45 : 1.0;

        /// <summary>
        /// Installed takes priority over checked, and unchecked or disabled entries fall back to
        /// #252338.
        /// </summary>
        public string CardBackground =>
            IsInstalled ? "#1a2e1e" :
            IsChecked && !Disabled ? "#1a1f3e" : "#252338";

        public Visibility DeleteVisibility =>
            IsInstalled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Assigning this raises nothing; call NotifyIconChanged afterwards so the icon and initial
        /// visibilities update.
        /// </summary>
        public BitmapImage? IconBitmap { get; set; }

        public Visibility IconVisibility =>
            IconBitmap != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The same null test as IconVisibility, inverted, so exactly one of icon or initial letter
        /// is shown.
        /// </summary>
        public Visibility InitialVisibility =>
            IconBitmap == null ? Visibility.Visible : Visibility.Collapsed;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public void NotifyIconChanged()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IconBitmap)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IconVisibility)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(InitialVisibility)));
        }
    }
}
