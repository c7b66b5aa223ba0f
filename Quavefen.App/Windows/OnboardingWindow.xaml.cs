using System.Windows;
using Quavefen.App.Infrastructure;

namespace Quavefen.App.Windows;

/// <summary>The setup wizard; its steps come from the OnboardingViewModel it is given.</summary>
public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => NativeWindow.UseDarkTitleBar(this);
    }
}
