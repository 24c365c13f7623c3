using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Zalredex.App.Theme;

/// <summary>
/// Yuvarlak profil görseli. Görsel yüklenene dek (ya da hiç yoksa) kullanıcı adının baş harfi
/// kırmızı daire üstünde görünür; görsel <see cref="RemoteImage"/> ile önbellekten alınır.
/// </summary>
public sealed class Avatar : Grid
{
    private readonly TextBlock _initial;
    private readonly Image _image;
    private string? _username;
    private string? _avatarUrl;

    public Avatar()
    {
        var circle = new Ellipse();
        circle.SetResourceReference(Shape.FillProperty, "PrimaryRedBrush");
        _initial = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _image = new Image { Stretch = Stretch.UniformToFill };
        RemoteImage.SetDecodeWidth(_image, 128);
        // RoundedClip caps the radius at half the smaller side, which makes the clip a circle.
        RoundedClip.SetRadius(_image, 1000);
        Children.Add(circle);
        Children.Add(_initial);
        Children.Add(_image);
        SizeChanged += (_, _) => _initial.FontSize = Math.Max(10, ActualHeight * 0.42);
    }

    public string? Username
    {
        get => _username;
        set
        {
            _username = value;
            var name = value?.Trim();
            _initial.Text = string.IsNullOrEmpty(name) ? "?" : name[..1].ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        }
    }

    /// <summary>Boş adres görseli kaldırır; baş harf kalır.</summary>
    public string? AvatarUrl
    {
        get => _avatarUrl;
        set
        {
            _avatarUrl = value;
            RemoteImage.SetSourceUrl(_image, value);
        }
    }
}
