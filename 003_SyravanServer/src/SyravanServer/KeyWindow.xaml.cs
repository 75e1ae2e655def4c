/*
 * Dialog for editing a key. The caller sets key before showing it, and OK writes the normalized
 * text back to key and sets a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyravanServer {
	public partial class KeyWindow:Window {
		public string key;

		public KeyWindow() {
			InitializeComponent();
		}

		private void Window_Loaded(object sender,RoutedEventArgs e) {
			keyTextBox.Text=key;
			keyTextBox.Focus();
			keyTextBox.SelectAll();
		}

		private void okButton_Click(object sender,RoutedEventArgs e) {
			// Trims and uppercases with the invariant culture; the ?. leaves key null if the box
			// text is null.
			key=keyTextBox.Text?.Trim().ToUpperInvariant();
			DialogResult=true;
		}
	}
}
