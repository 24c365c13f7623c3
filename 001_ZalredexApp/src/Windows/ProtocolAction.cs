using System.IO.Pipes;
using System.Text.Json;
using Zalredex.Core;

namespace Zalredex.App.Windows;

/// <summary>
/// Implicit values 0, 1 and 2, so reordering changes any stored or serialized number.
/// </summary>
public enum ProtocolAction
{
    /// <summary>Çeviri sayfasını göster.</summary>
    OpenTranslation,
    /// <summary>Kurulum onayı.</summary>
    ConfirmInstall,

    /// <summary>Çevirimatik sayfasını göster.</summary>
    OpenCevirimatik,
}
