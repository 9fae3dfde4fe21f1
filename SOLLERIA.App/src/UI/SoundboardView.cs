using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace SOLLERIA.App.UI;

public class SoundboardView : UserControl, IComponentConnector
{
	private bool _contentLoaded;

	private void RecordButtonLostFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		(base.DataContext as SoundboardVm)?.StopRecording();
	}

	public SoundboardView()
	{
		this.InitializeComponent();
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
	[DebuggerNonUserCode]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Application.LoadComponent(this, new Uri("/SOLLERIA;V0.3.199.0;component/ui/soundboardview.xaml", UriKind.Relative));
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
	internal Delegate _CreateDelegate(Type delegateType, string handler)
	{
		return Delegate.CreateDelegate(delegateType, this, handler);
	}

	[GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[DebuggerNonUserCode]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			((Button)target).LostKeyboardFocus += new KeyboardFocusChangedEventHandler(RecordButtonLostFocus);
			break;
		case 2:
			((Button)target).LostKeyboardFocus += new KeyboardFocusChangedEventHandler(RecordButtonLostFocus);
			break;
		case 3:
			((Button)target).LostKeyboardFocus += new KeyboardFocusChangedEventHandler(RecordButtonLostFocus);
			break;
		case 4:
			((Button)target).LostKeyboardFocus += new KeyboardFocusChangedEventHandler(RecordButtonLostFocus);
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
