/*
 * Shows a modal error dialog with help links after a failed start or install. The static Show
 * builds the dialog, shows it modally over the parent when one is given, and disposes it
 * afterwards. The constructor chooses the support link and sets the caption and message. It then
 * switches layout: in IsZenleNex mode only a download link naming the app remains, and otherwise a
 * direct-install link appears only when a URL is supplied. Every link click goes through OpenLink,
 * which records analytics and then opens the URL, ignoring errors from both steps.
 */
using System;
using System.Windows.Forms;
using GarleTro.CommandLine;

namespace GarleTro.installer_window.web_view
{
    public partial class StartApplicationErrorMessageBox : Form
    {
        public const string kDefaultSupportArticle = "https://support.vendor.example/en/support/solutions/articles/9000177154-installation-troubleshooting";
        public const string kDefaultSupportArticleElectron = "https://support.vendor.example/en/support/solutions/articles/9000243402-electron-installer-troubleshooting";
        const string kIxneviaDiscord = "https://discord.com/invite/example";
        const string kElectronErrorTitle = "Installation error";
        /// <summary>
        /// This is replaced in the constructor by an explicit link or the IsZenleNex article.
        /// </summary>
        private string _ixneviaSupportSite = kDefaultSupportArticle;
        private Options _options;
        private string _directInstallUrl;
        private IxneviaInstallerAnalytics _analytics;

        /// <summary>
        /// An empty supportLink is always passed, so the constructor falls back to one of the two
        /// built-in articles.
        /// </summary>
        public static void Show(IWin32Window parentWindow, Options options, string caption = null, string message = null, string installerDownloadLink = null, string optionalLinkButtonText = null, IxneviaInstallerAnalytics ixneviaInstallerAnalytics = null)
        {
            using (var f = new StartApplicationErrorMessageBox(caption, message, options, "", installerDownloadLink, optionalLinkButtonText, ixneviaInstallerAnalytics))
            {
                if (parentWindow != null)
                    f.ShowDialog(parentWindow);
                else f.ShowDialog();
            }
        }


        /// <summary>
        /// This constructor leaves _options and _analytics unset.
        /// </summary>
        public StartApplicationErrorMessageBox()
        {
            InitializeComponent();
        }

        public StartApplicationErrorMessageBox(string cpation, string message, Options options, string supportLink = "", string directInstallUrl = null, string directInstallText = null, IxneviaInstallerAnalytics analytics = null)
        {
            _options = options;
            _analytics = analytics;
            // The designer controls must exist before the steps below change their text and
            // visibility.
            InitializeComponent();
            // The order of precedence is an explicit link, then the IsZenleNex article, then the
            // default article.
            if (!string.IsNullOrEmpty(supportLink))
            {
                _ixneviaSupportSite = supportLink;
            }
            else if (options.IsZenleNex)
            {
                _ixneviaSupportSite = kDefaultSupportArticleElectron;
            }

            // A null caption or message keeps the text set by the designer.
            Text = cpation ?? Text;
            labelErrorMessage.Text = message ?? labelErrorMessage.Text;
            // In IsZenleNex mode the given message is overwritten and directInstallUrl is never
            // stored, so a click falls back to options.ZenleNexUrl.
            if (options.IsZenleNex)
            {
                SetElectronErrorMessage(options);
            }
            else
            {
                if (!string.IsNullOrEmpty(directInstallUrl))
                {
                    SetDirectInstallLink(directInstallUrl, directInstallText);
                }
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void IxneviaSupportLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenLink(_ixneviaSupportSite, "support");
        }

        private void DiscordLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenLink(kIxneviaDiscord, "discord");
        }

        private void DirectoInstall_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The fallback applies whenever SetDirectInstallLink was not called, which is always
            // the case in IsZenleNex mode.
            OpenLink(_directInstallUrl ?? _options.ZenleNexUrl, "direct_install");
        }

        private void SetDirectInstallLink(string url, string text)
        {
            _directInstallUrl = url;
            DirectoInstallLink.Text = string.IsNullOrEmpty(text) ? "Install Directly" : text;
            // The link moves below the other links, and the client height grows from 114 to 128 to
            // make room for it.
            DirectoInstallLink.Location = new System.Drawing.Point(12, 105);
            DirectoInstallLink.Size = new System.Drawing.Size(311, 13);
            DirectoInstallLink.Font = IxneviaSupportLink.Font;
            ClientSize = new System.Drawing.Size(333, 128);
            DirectoInstallLink.Show();
            IxneviaSupportLink.Show();
            DiscordLink.Show();
            btnClose.Show();
        }

        /// <summary>
        /// Each step has its own try block, so a failure in analytics still lets the link open, and
        /// a failure to open the URL is ignored.
        /// </summary>
        private void OpenLink(string url, string linkName)
        {
            try
            {
                _analytics?.ErrorMessageLinkClick(linkName, url);
            }
            catch 
            {
               
            }
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch 
            {
               
            }
        }

        private void SetElectronErrorMessage(Options options)
        {
            ShowIcon = false;
            labelErrorMessage.Text = $"Failed to install {options.AppName}. Please download the app directly using this link.";
            Text = kElectronErrorTitle;
            IxneviaSupportLink.Hide();
            DiscordLink.Hide();
            btnClose.Hide();
            DirectoInstallLink.Text = $"Download {options.AppName}";
            // The height shrinks to 90 because the support links and the OK button are hidden.
            ClientSize = new System.Drawing.Size(333, 128 - 38);
            DirectoInstallLink.Show();
        }
    }
}
