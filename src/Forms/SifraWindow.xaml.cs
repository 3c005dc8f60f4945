/*
 * Shows a code entry dialog whose input is checked by a caller-supplied validator. On success the
 * trimmed text is exposed through Sifra and the dialog returns true, and after three rejected
 * attempts it returns false. When a mask is given, the constructor turns it into dash positions
 * and a character limit, and the TextChanged handler rebuilds the text from those on every edit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MaintenanceWorker.Forms
{
    /// <summary>
    /// Prozor za upis šifre. Nakon 3 neuspješna pokušaja se zatvara.
    /// Ako je maska zadana, unesena šifra se sâma posloži u oblik maske (npr. XXXX-XXXX-XXXX).
    /// </summary>
    public partial class SifraWindow : ThemedWindow
    {
        const int MaxAttempts = 3;
        readonly Func<string, bool> _validator;
        readonly int _maxChars;
        /// <summary>
        /// Character counts before which a dash is inserted; for mask "XXXX-XXXX-XXXX" this holds 4
        /// and 8, and _maxChars becomes 12.
        /// </summary>
        readonly List<int> _dashAfter = new();
        int _attempts;
        /// <summary>
        /// Set while the handler writes its own formatted text, so the TextChanged raised by that
        /// write returns at once instead of recursing.
        /// </summary>
        bool _formatting;
        protected override UIElement? InitialFocusControl => SifraBox;

        /// <summary>Šifra koju je korisnik ispravno unio.</summary>
        public string Sifra { get; private set; } = "";

        public SifraWindow(string title, string prompt, Func<string, bool> validator,
                           string? initial = null, string? mask = null)
        {
            InitializeComponent();
            Title = title;
            PromptLabel.Text = prompt;
            _validator = validator;

            // Maska "XXXX-XXXX-XXXX": svako "-" na toj poziciji dobije crticu, znakovi idu velikim slovima.
            if (!string.IsNullOrEmpty(mask))
            {
                // Dashes do not count toward chars, so each stored position is the number of
                // non-dash mask characters before that dash.
                int chars = 0;
                foreach (char c in mask)
                {
                    if (c == '-') _dashAfter.Add(chars);
                    else chars++;
                }
                _maxChars = chars;
                SifraBox.TextChanged += SifraBox_TextChanged;
            }

            if (!string.IsNullOrEmpty(initial))
            {
                SifraBox.Text = initial;
                // The handler is already attached at this point, so the prefilled value is
                // formatted too; selecting it on Loaded lets the first keystroke replace it.
                Loaded += (_, _) => SifraBox.SelectAll();
            }
        }

        void SifraBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_formatting) return;
            var chars = new List<char>();
            foreach (char c in SifraBox.Text)
            {
                // Only letters and digits are kept, upper-cased, up to _maxChars; "ab-cd 12" gives
                // A, B, C, D, 1, 2.
                if (chars.Count >= _maxChars) break;
                if (char.IsLetterOrDigit(c)) chars.Add(char.ToUpperInvariant(c));
            }

            var sb = new StringBuilder();
            int d = 0;
            for (int i = 0; i < chars.Count; i++)
            {
                // A dash goes before the character at a stored position, never after the last one:
                // with positions 4 and 8, "ABCD1" becomes "ABCD-1" while "ABCD" gets no trailing
                // dash.
                if (d < _dashAfter.Count && _dashAfter[d] == i) { sb.Append('-'); d++; }
                sb.Append(chars[i]);
            }
            string formatted = sb.ToString();
            // Unchanged text is left alone so the caret does not jump on edits that need no
            // reformatting.
            if (formatted == SifraBox.Text) return;

            _formatting = true;
            SifraBox.Text = formatted;
            SifraBox.CaretIndex = formatted.Length;
            _formatting = false;
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            string sifra = SifraBox.Text.Trim();
            if (_validator(sifra))
            {
                Sifra = sifra;
                DialogResult = true;
                return;
            }

            _attempts++;
            if (_attempts >= MaxAttempts)
            {
                // Nakon 3 pokušaja se zatvara bez šifre.
                DialogResult = false;
                return;
            }

            ErrorLabel.Text = "Šifra je neispravna.";
            ErrorLabel.Visibility = Visibility.Visible;
            SifraBox.SelectAll();
            SifraBox.Focus();
        }
    }
}
