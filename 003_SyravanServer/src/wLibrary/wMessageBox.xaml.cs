/*
 * Modal replacement for the standard message box. Callers use the static show, which resolves an
 * owner window, builds the dialog on that owner's dispatcher (or the application's) and blocks
 * until it closes. Window_Loaded turns the public fields into the icon, text, visible buttons and
 * focus. The click and key handlers set result and close the window. Window_Closing and
 * Window_Closed fill in a default result when none was chosen and copy the input text. The outcome
 * comes back as a Result that pairs the pressed button with the typed text.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace wLibrary {
	public partial class wMessageBox:Window {
		/// <summary>
		/// Value returned by show. Compare it directly against a MessageBoxResult with == and !=.
		/// </summary>
		public struct Result {
			public MessageBoxResult result;
			public string resultText;

			public override bool Equals(object obj) {
				return obj is Result other&&result==other.result&&resultText==other.resultText;
			}

			/// <summary>
			/// A constant hash stays consistent with Equals, because equal values always share it.
			/// </summary>
			public override int GetHashCode() {
				return 0;
			}

			/// <summary>
			/// Compares only the button part and ignores resultText. Two nulls are equal, and a
			/// null never equals a value. Example: a Result holding None against a null y gives
			/// None==None (true) &amp;&amp; false, so the result is false.
			/// </summary>
			public static bool operator==(Result? x,MessageBoxResult? y) {
				if(x.HasValue == false) {
					return !y.HasValue;
				} else {
					return x.GetValueOrDefault().result==y.GetValueOrDefault()&&y.HasValue;
				}
			}

			public static bool operator!=(Result? x,MessageBoxResult? y) {
				return !(x==y);
			}
		}

		public MessageBoxButton button;
		public MessageBoxResult defaultResult;
		public MessageBoxImage image;
		public ImageSource imageSource;
		public string inputPlaceHolder;
		public string inputText;
		public string message;
		public MessageBoxResult result;
		public string resultText;
		public string title;
		public bool useInputTextBox;

		/// <summary>
		/// owner may be a Window, any element inside one, or anything else, which means no owner.
		/// Any exception while building or showing the dialog is swallowed, and show then returns
		/// whatever the dialog holds, or None if it was never created.
		/// </summary>
		public static Result show(object owner,string message,string title=null,MessageBoxButton button=MessageBoxButton.OK,MessageBoxImage image=MessageBoxImage.None,MessageBoxResult defaultResult=MessageBoxResult.None,bool useInputTextBox=false,string inputPlaceHolder=null,string inputText=null) {
			Window _owner;
			if(owner is Window) {
				_owner=(Window)owner;
			} else if(owner is DependencyObject) {
				_owner=Window.GetWindow((DependencyObject)owner);
			} else {
				_owner=null;
			}
			wMessageBox messageBox=null;
			try {
				(_owner?.Dispatcher??Application.Current.Dispatcher).Invoke(()=> {
					messageBox=new wMessageBox() {
						button=button,
						defaultResult=defaultResult,
						image=image,
						inputPlaceHolder=inputPlaceHolder,
						inputText=inputText,
						message=message,
						Owner=_owner,
						// Read when the dialog is first shown, so it is set before ShowDialog.
						WindowStartupLocation=_owner!=null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
						title=title,
						useInputTextBox=useInputTextBox
					};
					messageBox.ShowDialog();
				});
			} catch {
			}
			// messageBox stays null if creation failed, hence the ?. and the None fallback.
			return new Result() {
				result=messageBox?.result??MessageBoxResult.None,
				resultText=messageBox?.resultText
			};
		}

		public wMessageBox() {
			InitializeComponent();
		}

		private void Window_Loaded(object sender,RoutedEventArgs e) {
			if(title!=null) {
				Title=title;
			}
			// A caller-supplied imageSource takes precedence. Otherwise an icon is chosen from
			// image, and None or any other value leaves no picture.
			if(imageSource==null) {
				try {
					// Pack URI into the resources of the assembly that contains this class, under
					// wLibrary/.
					string imagePath="pack://application:,,,/"+Assembly.GetExecutingAssembly().GetName().Name+";component/wLibrary/";
					switch(image) {
					case MessageBoxImage.Error:
						imageSource=new BitmapImage(new Uri(imagePath+"icon_error_32.png",UriKind.Absolute));
						break;
					case MessageBoxImage.Information:
						imageSource=new BitmapImage(new Uri(imagePath+"icon_information_32.png",UriKind.Absolute));
						break;
					case MessageBoxImage.Question:
						imageSource=new BitmapImage(new Uri(imagePath+"icon_question_32.png",UriKind.Absolute));
						break;
					case MessageBoxImage.Warning:
						imageSource=new BitmapImage(new Uri(imagePath+"icon_warning_32.png",UriKind.Absolute));
						break;
					}
				} catch {
				}
			}
			if(imageSource!=null) {
				leftImage.Source=imageSource;
				leftImage.Visibility=Visibility.Visible;
			}
			messageTextBox.Text=message?.Trim();
			if(useInputTextBox) {
				inputGrid.Visibility=Visibility.Visible;
				inputTextBlock.Text=inputPlaceHolder;
				inputTextBox.Text=inputText;
			}
			// Each button set hides and disables the buttons it does not use. In OK mode the
			// single button is both default and cancel, so Enter and Escape both press it. YesNo
			// sets no cancel button, so Escape is handled in Window_PreviewKeyDown and a plain
			// close is handled in Window_Closing.
			switch(button) {
			case MessageBoxButton.OK:
				okButton.IsDefault=true;
				okButton.IsCancel=true;
				yesButton.IsEnabled=false;
				yesButton.Visibility=Visibility.Collapsed;
				noButton.IsEnabled=false;
				noButton.Visibility=Visibility.Collapsed;
				cancelButton.IsEnabled=false;
				cancelButton.Visibility=Visibility.Collapsed;
				okButton.Focus();
				break;
			case MessageBoxButton.OKCancel:
				okButton.IsDefault=true;
				yesButton.IsEnabled=false;
				yesButton.Visibility=Visibility.Collapsed;
				noButton.IsEnabled=false;
				noButton.Visibility=Visibility.Collapsed;
				cancelButton.IsCancel=true;
				okButton.Focus();
				break;
			case MessageBoxButton.YesNo:
				okButton.IsEnabled=false;
				okButton.Visibility=Visibility.Collapsed;
				cancelButton.IsEnabled=false;
				cancelButton.Visibility=Visibility.Collapsed;
				yesButton.Focus();
				break;
			case MessageBoxButton.YesNoCancel:
				okButton.IsEnabled=false;
				okButton.Visibility=Visibility.Collapsed;
				yesButton.IsDefault=true;
				cancelButton.IsCancel=true;
				yesButton.Focus();
				break;
			}
			// Runs after the button setup, so a defaultResult moves focus away from the button
			// focused above. None leaves focus where it is.
			switch(defaultResult) {
			case MessageBoxResult.OK:
				okButton.Focus();
				break;
			case MessageBoxResult.Yes:
				yesButton.Focus();
				break;
			case MessageBoxResult.No:
				noButton.Focus();
				break;
			case MessageBoxResult.Cancel:
				cancelButton.Focus();
				break;
			}
		}

		private void Window_Closing(object sender,CancelEventArgs e) {
			// A YesNo dialog closed without a button press counts as No. This runs before
			// Window_Closed, which is why that method has no YesNo case.
			if(button==MessageBoxButton.YesNo&&result==MessageBoxResult.None) {
				result=MessageBoxResult.No;
			}
		}

		private void Window_Closed(object sender,EventArgs e) {
			// Defaults for the other button sets when the window closed without a choice: OK for
			// OK, and Cancel for OKCancel and YesNoCancel.
			if(result==MessageBoxResult.None) {
				switch(button) {
				case MessageBoxButton.OK:
					result=MessageBoxResult.OK;
					break;
				case MessageBoxButton.OKCancel:
					result=MessageBoxResult.Cancel;
					break;
				case MessageBoxButton.YesNoCancel:
					result=MessageBoxResult.Cancel;
					break;
				}
			}
			if(useInputTextBox) {
				// The text is captured on every close, including Cancel, so callers should check
				// result before using resultText.
				resultText=inputTextBox.Text;
			}
		}

		private void Window_PreviewKeyDown(object sender,KeyEventArgs e) {
			// While the input box has keyboard focus, every key goes to it, so typing O, Y, N or C
			// there does not press a button.
			if(inputTextBox.IsKeyboardFocused==true) {
				return;
			}
			// Letter shortcuts call the click handlers directly. Those handlers check visibility,
			// so the letter for a hidden button does nothing. Only Escape is marked handled.
			switch(e.Key) {
			case Key.O:
				okButton_Click(null,null);
				break;
			case Key.Y:
				yesButton_Click(null,null);
				break;
			case Key.N:
				noButton_Click(null,null);
				break;
			case Key.C:
				cancelButton_Click(null,null);
				break;
			case Key.Escape:
				// Escape gives the same outcome as closing the window: OK, Cancel, No or Cancel,
				// depending on the button set.
				switch(button) {
				case MessageBoxButton.OK:
					okButton_Click(null,null);
					break;
				case MessageBoxButton.OKCancel:
					cancelButton_Click(null,null);
					break;
				case MessageBoxButton.YesNo:
					noButton_Click(null,null);
					break;
				case MessageBoxButton.YesNoCancel:
					cancelButton_Click(null,null);
					break;
				}
				e.Handled=true;
				break;
			}
		}

		private void okButton_Click(object sender,RoutedEventArgs e) {
			// This guard appears in all four click handlers, because keyboard shortcuts call them
			// even when their button is collapsed.
			if(okButton.Visibility!=Visibility.Visible) {
				return;
			}
			result=MessageBoxResult.OK;
			Close();
		}

		private void yesButton_Click(object sender,RoutedEventArgs e) {
			if(yesButton.Visibility!=Visibility.Visible) {
				return;
			}
			result=MessageBoxResult.Yes;
			Close();
		}

		private void noButton_Click(object sender,RoutedEventArgs e) {
			if(noButton.Visibility!=Visibility.Visible) {
				return;
			}
			result=MessageBoxResult.No;
			Close();
		}

		private void cancelButton_Click(object sender,RoutedEventArgs e) {
			if(cancelButton.Visibility!=Visibility.Visible) {
				return;
			}
			result=MessageBoxResult.Cancel;
			Close();
		}
	}
}
