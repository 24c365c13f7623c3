using System.Windows;
using Zalredex.App.Theme;

namespace Zalredex.App;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }

    public void ApplyUiScale(int percent)
    {
        UiScale.Set(percent);
        UiScale.Apply(this);
    }
}
