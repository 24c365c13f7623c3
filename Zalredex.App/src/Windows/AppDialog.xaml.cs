/*
 * Shows a modal message or confirmation window. Show and Confirm both go through Build, which
 * fills in the texts and reveals the detail block and second button only when they are given.
 * Build also picks an owner and calls ApplyKind for the icon and the default button. Confirm reads
 * _result after ShowDialog returns. _result becomes true only through the primary button, so Esc,
 * the second button or any other way of closing gives false.
 */
namespace Zalredex.App.Windows
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using Zalredex.App.Theme;
    
    /// <summary>Tek parça ileti penceresi.</summary>
    public partial class AppDialog: Window
    {
        /// <summary>
        /// Starts false, so any close that does not go through Primary_Click counts as a refusal.
        /// </summary>
        private bool _result;

        private AppDialog()
        {
            this.InitializeComponent();
            UiScale.Apply(this);
            
            // Esc her pencere türünde iptal olarak kapatır; sonuç her zaman false olur.
            this.PreviewKeyDown += (_, e) =>
            {
                if(e.Key == Key.Escape)
                {
                    this._result = false;
                    // Marked handled so the key is not routed on to the focused control.
                    e.Handled = true;
                    this.Close();
                }
            };
        }

        /// <summary>Bilgi veya kapatılabilir uyarı; yalnızca "Tamam" düğmesi bulunur.</summary>
        /// <param name="detail">Ham hata metni. Doluysa ayrı bir ayrıntı bölümünde gösterilir.</param>
        public static void Show(string title, string body, DialogKind kind=DialogKind.Info, string? detail=null, string primaryText="Tamam", Window? owner=null)
                => Build(title, body, kind, detail, primaryText, null, owner).ShowDialog();

        /// <summary>Geri alınamaz işlem için açık onay. Yalnızca açık "Evet" seçilirse true döner.</summary>
        public static bool Confirm(string title, string body, string primaryText, string secondaryText="Vazgeç", DialogKind kind=DialogKind.Question, string? detail=null, Window? owner=null)
        {
            var dialog=Build(title, body, kind, detail, primaryText, secondaryText, owner);
            dialog.ShowDialog();
            return dialog._result;
        }

        private static AppDialog Build(string title, string body, DialogKind kind, string? detail, string primaryText, string? secondaryText, Window? owner)
        {
            // An explicit owner wins; otherwise the visible main window is used, or no owner at
            // all.
            var dialog=new AppDialog{Owner = owner ?? ResolveOwner()};
            dialog.TitleText.Text=title;
            dialog.BodyText.Text=body;
            dialog.PrimaryAction.Content=primaryText;
            // Detail that is only whitespace counts as empty and keeps the section hidden.
            if(!string.IsNullOrWhiteSpace(detail))
            {
                dialog.DetailText.Text=detail;
                dialog.DetailBlock.Visibility=Visibility.Visible;
            }
            // Null hides the second button, which is how Show gets a one-button window; Confirm
            // always passes a text.
            if(secondaryText is not null)
            {
                dialog.SecondaryAction.Content=secondaryText;
                dialog.SecondaryAction.Visibility=Visibility.Visible;
            }
            dialog.ApplyKind(kind);
            if(dialog.Owner is null) dialog.WindowStartupLocation=WindowStartupLocation.CenterScreen;
            return dialog;
        }

        /// <summary>Görünür ana pencere varsa sahip odur; yoksa pencere sahipsiz açılır.</summary>
        private static Window? ResolveOwner()
        {
            // A main window that exists but is not visible is treated as absent, and the dialog
            // opens without an owner.
            if(Application.Current?.MainWindow is not { IsVisible: true } main)
                return null;
            return main;
        }

        /// <summary>
        /// Every kind uses the same red brush and badge background and only the glyph changes;
        /// Question and the default case share the info icon.
        /// </summary>
        private void ApplyKind(DialogKind kind)
        {
            (string glyph, string brush) = kind switch
            {
                DialogKind.Warning => ("IconWarning", "PrimaryRedBrush"),
                DialogKind.Danger => ("IconTrash", "PrimaryRedBrush"),
                DialogKind.Question => ("IconInfo", "PrimaryRedBrush"),
                DialogKind.Error => ("IconXCircle", "PrimaryRedBrush"),
                _ => ("IconInfo", "PrimaryRedBrush"),
            };
            this.KindGlyph.Data=(Geometry)this.FindResource(glyph);
            this.KindGlyph.Fill=(Brush)this.FindResource(brush);
            this.KindBadge.Background=(Brush)this.FindResource("HoverBackgroundBrush");

            // Yıkıcı kararda odak ve varsayılan düğme iptal düğmesidir; diğerlerinde asıl düğmedir.
            bool destructive=kind is DialogKind.Danger;
            // Focus and IsDefault are set once the window has loaded. For Danger with a second
            // button, Enter then cancels; Danger shown through Show has only one button and falls
            // back to the primary one.
            this.Loaded+=(_, _) =>
            {
                if(destructive && this.SecondaryAction.Visibility==Visibility.Visible)
                {
                    this.SecondaryAction.Focus();
                    this.SecondaryAction.IsDefault=true;
                }
                else
                {
                    this.PrimaryAction.Focus();
                    this.PrimaryAction.IsDefault=true;
                }
            };
            // Set for every kind; Esc itself is already handled by the PreviewKeyDown handler
            // before this applies.
            this.SecondaryAction.IsCancel=true;
        }

        /// <summary>
        /// The only path that makes Confirm return true.
        /// </summary>
        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            this._result=true;
            this.Close();
        }

        /// <summary>
        /// Explicitly false, the same result as Esc or closing the window.
        /// </summary>
        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            this._result=false;
            this.Close();
        }
    }
}
