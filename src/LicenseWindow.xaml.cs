/*
 * The licence dialog: name, email and key in the current language. Validate hands them to
 * LicenseManager and closes with a true result once a licence is accepted; Cancel closes with false.
 */
using System.Windows;

namespace NexusPacketSniffer;

public partial class LicenseWindow : Window
{
    private readonly LicenseManager _licenseManager;
    private readonly Translation _trans = TranslationManager.Current;

    public LicenseWindow(LicenseManager licenseManager)
    {
        InitializeComponent();
        _licenseManager = licenseManager;
        DataContext = _trans;
    }

    private void BtnValidate_Click(object sender, RoutedEventArgs e)
    {
        switch (_licenseManager.Activate(TxtName.Text, TxtEmail.Text, TxtKey.Text))
        {
            case LicenseResult.Success:
                MessageBox.Show(_trans.MsgLicenseSuccess, _trans.TitleLicenseWindow, MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                break;
            case LicenseResult.Blacklisted:
                MessageBox.Show(_trans.MsgLicenseBlacklisted, _trans.TitleLicenseWindow, MessageBoxButton.OK, MessageBoxImage.Error);
                break;
            default:
                MessageBox.Show(_trans.MsgLicenseInvalid, _trans.TitleLicenseWindow, MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
        }
    }
}
