/*
 * A document preview control that also carries a lightbox view for page setup.
 */
using DevExpress.Xpf.Printing;
using Secretariat.WPF.Views;

namespace Secretariat.WPF
{
    public class ReportPreviewControl : DocumentPreviewControl
    {
        public LightboxView PageSetupLightbox { get; set; }
    }
}
