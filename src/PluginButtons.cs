/*
 * Adds two buttons to the plugins menu. The first opens a borderless window with a QR code and the
 * address a kitchen screen should connect to. The second shows a popup listing the local IPv4
 * addresses with the socket port. The QR window runs on its own STA thread, which is started by
 * the first click. Each click sets a flag that this thread polls every 200 ms, and the thread
 * creates and shows a new modal form each time the flag is set. The form calls back into
 * PluginButtons to close and dispose itself.
 */
using Fluent;
using KitchenDisplaySystem.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace KitchenDisplaySystem
{
    internal class PluginButtons : IDisposable
    {
        /// <summary>
        /// Holds both menu button registrations so that Dispose releases them together.
        /// </summary>
        private readonly CompositeDisposable subscriptions;
        private Thread                       settingsThread;
        private QrSettingsForm               settingsForm;
        private IWin32Window                 mainWindow;
        /// <summary>
        /// The click handler sets this flag on the caller's thread; the STA thread loop reads and
        /// clears it.
        /// </summary>
        private bool                         needShowQRSettings;
        /// <summary>
        /// Dispose sets this flag to end the STA thread loop.
        /// </summary>
        private bool                         needCloseQRSettings;

        private TranslationService l10n;

        public PluginButtons(TranslationService l10n)
        {
            this.l10n = l10n;

            // The main window of the host process is passed as the owner of the modal QR dialog.
            mainWindow = Control.FromHandle(Process.GetCurrentProcess().MainWindowHandle);

            subscriptions = new CompositeDisposable();

            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(l10n.GetString("plbtn-qr", TranslationService.Args(
                        "plugin",            KitchenDisplaySystemPlugin.PLUGIN_NAME)),
                x => ShowQROnClick()));

            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(l10n.GetString("plbtn-ip", TranslationService.Args(
                        "plugin",            KitchenDisplaySystemPlugin.PLUGIN_NAME)),
                x => x.Item1.ShowOkPopup(l10n.GetString("window-ip-title"), GetLocalIPList())));
        }

        public void ShowQROnClick()
        {
            try
            {
                needShowQRSettings = true;

                // Only the first click creates the thread; later clicks just set the flag for the
                // loop that is already running.
                if (settingsThread == null)
                {
                    settingsThread = new Thread(EntryPoint);
                    // Windows Forms dialogs require a single-threaded apartment thread. As a
                    // background thread it does not keep the process alive.
                    settingsThread.SetApartmentState(ApartmentState.STA);
                    settingsThread.IsBackground = true;
                    settingsThread.Start();
                }
            }
            catch (Exception e)
            {
                KdsLog.Error("QR", "Ошибка при открытии окна с QR-настройками", e, report: true);
            }
        }

        /// <summary>
        /// For example, two IPv4 addresses with SOCKET_PORT 8080 give two lines of the form
        /// address:8080. IPv6 addresses are skipped.
        /// </summary>
        public static string GetLocalIPList()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string ipList = "";

            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipList += $"{ip}:{Settings.Default.SOCKET_PORT}\n";
                }
            }

            return ipList;
        }

        private void EntryPoint()
        {
            while (!needCloseQRSettings)
            {
                // ShowDialog blocks this loop until the form closes. A click made while the window
                // is open is therefore picked up after it closes, and the window opens again.
                if (needShowQRSettings)
                {
                    needShowQRSettings = false;
                    settingsForm       = new QrSettingsForm(this, l10n);
                    settingsForm.MinimumSize = new Size(64, 64);
                    try
                    {
                        settingsForm.setVisible(true);
                        settingsForm.BringToFront();
                        settingsForm.ShowDialog(mainWindow);
                    }
                    catch (InvalidOperationException ex)
                    {
                        KdsLog.Error("QR", "Не удалось показать окно с QR-кодом", ex);
                    }
                }

                // Sets the poll interval for the flag; the loop ends once Dispose sets
                // needCloseQRSettings.
                Thread.Sleep(200);
            }
        }

        public void CloseSettingsForm()
        {
            // Called from the form's own click handlers on the STA thread; closing the form ends
            // ShowDialog in EntryPoint.
            settingsForm.Close();
            settingsForm.Dispose();
            settingsForm = null;
        }

        public void Dispose()
        {
            needCloseQRSettings = true;
            subscriptions.Dispose();
        }
    }

    internal class QrSettingsForm : Form
    {
        /// <summary>
        /// This dark colour is shared by the title strip and the close button.
        /// </summary>
        private static readonly Color frontDarkColor = Color.FromArgb(0x20, 0x20, 0x20);

        private const int BARCODE_WIDTH  = 300;
        private const int BARCODE_HEIGHT = 300;

        private Label   labelControl;
        private Label   addressLabel;
        private Button  closeButton;
        private PictureBox pictureBoxQr;

        private const string defaultFontFamily = "Arial";

        private PluginButtons pluginButtons;

        private TranslationService l10n;

        public QrSettingsForm(PluginButtons pluginButtons, TranslationService l10n)
        {
            this.l10n = l10n;
            this.pluginButtons = pluginButtons;
            InitializeComponent();
        }

        /// <summary>
        /// Lays out a fixed window 340 pixels wide: a 50 px title, the 300×300 QR image at x 20 and
        /// y 60, the address at y 360 and the close button at y 404. That gives a client height of
        /// 460.
        /// </summary>
        public void InitializeComponent()
        {
            int qrFormWidth  = 340;
            int paddingY     = 60;
            int paddingX     = (qrFormWidth - BARCODE_WIDTH) / 2;

            int infoLabelY  = paddingY + BARCODE_HEIGHT;
            int buttonY     = infoLabelY + 34 + 10;
            int clientHeight = buttonY + 56;

            SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.None;
            this.AutoSize      = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor     = Color.White;
            this.ClientSize    = new Size(qrFormWidth, clientHeight);

            // labelControl
            labelControl                   = new Label();
            labelControl.Font              = new Font(defaultFontFamily, 12F, FontStyle.Bold, GraphicsUnit.Point, 204);
            labelControl.TextAlign         = System.Drawing.ContentAlignment.MiddleCenter;
            labelControl.AutoSize          = false;
            labelControl.BackColor         = frontDarkColor;
            labelControl.ForeColor         = Color.White;
            labelControl.Bounds            = new Rectangle(0, 0, qrFormWidth, 50);
            labelControl.Name              = "labelControl1";
            labelControl.TabIndex          = 0;
            labelControl.Text              = l10n.GetString("window-qr-title", TranslationService.Args("plugin", KitchenDisplaySystemPlugin.PLUGIN_NAME));

            // pictureBoxQr
            string localIP = KitchenDisplaySystemPlugin.GetLocalIPAddress();
            int    localPort = Settings.Default.SOCKET_PORT;

            pictureBoxQr           = new PictureBox();
            pictureBoxQr.SizeMode  = PictureBoxSizeMode.CenterImage;
            pictureBoxQr.BackColor = Color.White;
            pictureBoxQr.Bounds    = new Rectangle(paddingX, paddingY, BARCODE_WIDTH, BARCODE_HEIGHT);
            pictureBoxQr.Image     = GetQRImage(localIP, localPort);
            pictureBoxQr.Click     += new System.EventHandler(QrClick);

            // addressLabel
            addressLabel                  = new Label();
            addressLabel.Font             = new Font(defaultFontFamily, 14F, FontStyle.Regular, GraphicsUnit.Point, 204);
            addressLabel.TextAlign        = System.Drawing.ContentAlignment.MiddleCenter;
            addressLabel.AutoSize         = false;
            addressLabel.BackColor        = Color.White;
            addressLabel.ForeColor        = Color.Black;
            addressLabel.Bounds           = new Rectangle(0, infoLabelY, qrFormWidth, 34);
            addressLabel.Text             = $"{localIP}:{localPort}";

            // closeButton
            closeButton                   = new Button();
            closeButton.Text              = l10n.GetString("window-qr-close");
            closeButton.Bounds            = new Rectangle(0, buttonY, qrFormWidth, 56);
            closeButton.Font              = new Font(defaultFontFamily, 14F, FontStyle.Regular, GraphicsUnit.Point, 204);
            closeButton.Cursor            = Cursors.Hand;
            closeButton.ForeColor         = Color.White;
            closeButton.BackColor         = frontDarkColor;
            closeButton.FlatStyle         = FlatStyle.Flat;
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.UseVisualStyleBackColor = false;
            closeButton.Click             += new System.EventHandler(QrClick);

            Controls.Add(labelControl);
            Controls.Add(pictureBoxQr);
            Controls.Add(addressLabel);
            Controls.Add(closeButton);

            this.StartPosition      = FormStartPosition.CenterParent;
            this.setVisible(true);
            this.WindowState        = FormWindowState.Normal;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Clicking either the QR image or the close button closes the window.
        /// </summary>
        private void QrClick(object sender, EventArgs e)
        {
            pluginButtons.CloseSettingsForm();
        }

        private Image GetQRImage(string ip, int port)
        {
            // The encoded text has the form {"ip":"address", "port": number}; the doubled braces
            // in the interpolated string produce literal braces.
            var writer = new BarcodeWriter();
            writer.Format  = BarcodeFormat.QR_CODE;
            writer.Options = new EncodingOptions
            {
                Width     = BARCODE_WIDTH,
                Height    = BARCODE_HEIGHT,
                PureBarcode = true
            };
            writer.Renderer = new ZXing.Rendering.BitmapRenderer { Foreground = Color.Black };

            return writer.Write($"{{\"ip\":\"{ip}\", \"port\": {port}}}");
        }

        protected override void Dispose(bool disposing)
        {
            // The PictureBox does not dispose its image, so the QR bitmap is released here.
            if (disposing)
                pictureBoxQr.Image?.Dispose();
            base.Dispose(disposing);
        }

        public void setVisible(bool state)
        {
            // TopLevel and TopMost are set together so the window stays above the front's main
            // window.
            this.TopLevel = this.TopMost = state;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // In some environments, Show() can place the dialog behind the IIKO POS main window.
            setVisible(true);
            this.BringToFront();
        }
    }
}
