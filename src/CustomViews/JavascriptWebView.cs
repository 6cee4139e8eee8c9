using System;
using Xamarin.Forms;

namespace MobileThinClient.CustomViews
{
	/// <summary>
	/// A web view whose page can call the app and be sent scripts; the platform's web view shows
	/// Uri, hands each page call to InvokeAction and runs each script of JavascriptRequested.
	/// </summary>
	public class JavascriptWebView : View
	{
		public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(JavascriptWebView));

		private Action<string, object[]> action;

		public string Uri
		{
			get { return (string)GetValue(UriProperty); }
			set { SetValue(UriProperty, value); }
		}

		public event EventHandler<string> JavascriptRequested;

		public void RegisterAction(Action<string, object[]> callback)
		{
			action = callback;
		}

		public void InvokeAction(string method, params object[] args)
		{
			action?.Invoke(method, args);
		}

		public void EvaluateJavascript(string script)
		{
			JavascriptRequested?.Invoke(this, script);
		}
	}
}
