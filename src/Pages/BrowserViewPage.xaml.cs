/*
 * Chooses the address the page's JavaScript web view loads and then hands that view to a
 * TestBoardManager. Emulators get a fixed address per platform, while physical devices read the
 * "URL" entry from an embedded JSON settings resource.
 */
namespace MobileThinClient.Pages
{
	using System;
	using System.IO;

	using MvvmCross.Forms.Presenters.Attributes;
	using MvvmCross.Forms.Views;
	using MobileThinClient.CustomViews;
	using MobileThinClient.i8n;
	using MobileThinClient.Abstraction.Objects.TestBoard;
	using MobileThinClient.ViewModels;
	using Xamarin.Essentials;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using Newtonsoft.Json.Linq;
	using System.Linq;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	[MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
	public partial class BrowserViewPage : MvxContentPage<BrowserViewModel>
	{
		private TestBoardManager manager;

		public BrowserViewPage()
		{
			this.InitializeComponent();

			// Deal with different environments in different devices
			this.setEnvironment();

			// Created last, so the manager receives the view after InitializeComponent has built
			// it and its Uri has been set.
			this.manager = new TestBoardManager(this.javascriptWebView);
		}

		private void setEnvironment()
		{
			// Device types that are neither virtual nor physical leave the Uri untouched.
			if (DeviceInfo.DeviceType == DeviceType.Virtual)
			{
				switch (Device.RuntimePlatform)
				{
					case Device.iOS:
						this.javascriptWebView.Uri = "https://localhost:8888/SmartCoderDev.html?gwt.codesvr=127.0.0.1:9997";
						break;
					// Android and every other platform share this address; only iOS uses the one
					// above.
					case Device.Android:
					default:
						this.javascriptWebView.Uri = "http://10.0.2.2:8888/SmartCoderDev.html";
						break;
				}
			}
			else if (DeviceInfo.DeviceType == DeviceType.Physical)
			{
				var assembly = System.Reflection.Assembly.GetExecutingAssembly();
				// The first resource name ending in settings.json, compared without case, is the
				// one read.
				var resource = assembly.GetManifestResourceNames()?.FirstOrDefault(r => r.EndsWith("settings.json", StringComparison.OrdinalIgnoreCase));
				using (Stream stream = assembly.GetManifestResourceStream(resource))
				using (var streamReader = new StreamReader(stream))
				{
					var json = streamReader.ReadToEnd();
					JObject jObject = JObject.Parse(json);
					this.javascriptWebView.Uri = jObject.Value<string>("URL");
				}
			}
		}
	}
}
