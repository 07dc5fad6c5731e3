/*
 * A Windows Forms window lists incubators in a grid and runs firmware updates, clock syncs,
 * lot/serial/MAC configuration and calibrations against the selected row, choosing the device
 * class by the row's name. Firmware updates run on a BackgroundWorker. Its DoWork handler builds a
 * device object and stores an int result code, progress reports copy the shared static
 * infoBoxString into the information box, and RunWorkerCompleted turns the code into a message
 * through GetError and then cleans up temporary files. Clock sync, configuration and calibration
 * instead run synchronously on the UI thread. Program.updating is set while an operation runs and
 * gates the grid's double-click and RowsAdded handlers. The static mode flags are set by
 * startDebug, startDevelop and startLCDpata, and for controls those setters share, the last call
 * decides visibility.
 */
namespace BioUpdate
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    public class BioUpdateF : Form
    {
        /// <summary>
        /// Result codes used by this form: negative values are DFU-level failures and zero is
        /// success. Positive values group by stage: 10 and 11 for reaching the device, 20 for the
        /// bootloader, 30 to 37 for the firmware file, 50 to 53 for flash memory, 60 and 61 for the
        /// clock, 70 to 82 for the LCD path, and 85 and up for support, parameter, DLL, port,
        /// reboot and unexpected-exit failures. GetError switches on the plain int, so it also maps
        /// 3 to 8, which have no member here.
        /// </summary>
        public enum GlobalError
        {
            CLOCK_SETTING_FAIL = 0x3d,
            /// <summary>
            /// Clock sync starts its result at this value, so its default branch, which calls no
            /// device, is also reported as a sync failure after the not-supported message.
            /// </summary>
            CLOCK_SYNCHRONIZATION_FAIL = 60,
            CONFIG_ERROR = 1,
            DFU_ERR_CANT_VERIFY = -13,
            DFU_ERR_DISCONNECTED = -9,
            DFU_ERR_DNLOAD_FAIL = -12,
            DFU_ERR_HANDLE = -1,
            DFU_ERR_INVALID_ADDR = -7,
            DFU_ERR_INVALID_FORMAT = -6,
            DFU_ERR_INVALID_SIZE = -8,
            DFU_ERR_MEMORY = -2,
            DFU_ERR_NOT_FOUND = -3,
            DFU_ERR_STALL = -11,
            DFU_ERR_TIMEOUT = -10,
            DFU_ERR_UNKNOWN = -4,
            DFU_ERR_UNSUPPORTED = -5,
            DFU_ERR_VERIFY_FAIL = -14,
            DLL_ERROR = 0x60,
            DOWNLOAD_ERROR = 2,
            BOOTLOADER_STARTING_ERROR = 20,
            FIRMWARE_CRC_ERROR = 0x24,
            FIRMWARE_CRC_MISMATCH = 0x25,
            FIRMWARE_FILE_FORMAT_ERROR = 30,
            FIRMWARE_FLASH_ADDRESS_ERROR = 0x20,
            FIRMWARE_FLASH_DATA_ERROR = 0x22,
            FIRMWARE_FLASH_DATA_TYPE_ERROR = 0x21,
            FIRMWARE_LINE_HEADER_ERROR = 0x1f,
            FIRMWARE_SEGMENT_ERROR = 0x23,
            FLASH_MEMORY_ERASE_ERROR = 50,
            FLASH_MEMORY_VERIFICATION_ERROR = 0x34,
            FLASH_MEMORY_VERIFICATION_FAIL = 0x35,
            FLASH_MEMORY_WRITE_ERROR = 0x33,
            INCUBATOR_NOT_FOUND_ERROR = 10,
            INCUBATOR_NOT_RESPONSE = 11,
            /// <summary>
            /// Passed to backgroundWorker1_RunWorkerCompleted by the default branch of the clock,
            /// config and calibration switches when the row's name matches no known model.
            /// </summary>
            INCUBATOR_NOT_SUPPORTED = 0x55,
            LCD_BOOTP_ERROR = 70,
            LCD_COMAND_ERROR = 0x4a,
            LCD_FILE_ERROR = 0x4c,
            LCD_FIRM_TIMEOUT = 0x52,
            LCD_FIRMWARE_ERROR = 0x4e,
            LCD_INCOMPATIBLE_V = 0x47,
            LCD_IB_PROGRESS = 0x4f,
            LCD_MOUNT_ERROR = 0x49,
            LCD_NOT_INFORMATION = 0x51,
            LCD_PRO_PROGRESS = 80,
            LCD_TIMEOUT = 0x48,
            LCD_UPDTR_ERROR = 0x4b,
            LCD_UPGRADE_ERROR = 0x4d,
            /// <summary>
            /// The only success value: RunWorkerCompleted raises the success count on it, and
            /// GetError appends the new firmware version to its text.
            /// </summary>
            OK = 0,
            PARAMETER_ERROR = 90,
            PORT_CLOSING_ERROR = 0x62,
            PORT_FINDING_ERROR = 0x61,
            REBOOT_EROR = 0x63,
            /// <summary>
            /// RunWorkerCompleted substitutes this code when DoWork threw, so an exception in the
            /// worker still produces a message.
            /// </summary>
            UNEXPECTED_EXIT = 100
        }
        #region Fields

        /// <summary>
        /// Container for the context menu, the one component built with it in InitializeComponent;
        /// Dispose releases it.
        /// </summary>
        private IContainer components;
        private TableLayoutPanel tableLayoutPanelGrande;
        private ProgressBar progressBar;
        private TableLayoutPanel tableLayoutPanelMed;
        private TableLayoutPanel tableLayoutPanel1;
        /// <summary>
        /// Columns by index: 0 model name, 1 connection type ("IP" for network rows), 2 port or
        /// address, and 3 the MAC for IP rows, which is empty otherwise and hidden. Every handler
        /// reads SelectedRows[0] by these indices, so the column order must not change.
        /// </summary>
        internal DataGridView incubatorsGridView;
        private GroupBox groupBox1;
        private TextBox deviceInfoTB;
        private PictureBox LogoBox;
        private TableLayoutPanel tableLayoutPanel2;
        private Button clockSynButton;
        private Button startButton;
        private FlowLayoutPanel flowLayoutPanel1;
        private TextBox SerieTbox;
        private Label SerieLbl;
        private TextBox LoteTbox;
        private Label Lotelbl;
        private Button ConfigBtn;
        private Button FirmButton;
        private FlowLayoutPanel flowLayoutPanel2;
        private Label label1;
        private TextBox IPTbox;
        private Label label2;
        private TextBox MACTbox;
        private Button PataConfig;
        private GroupBox groupBox2;
        private FlowLayoutPanel calibLayout;
        private Label label3;
        private Splitter splitter1;
        private Label label4;
        private TextBox tempTBox;
        private Button calibBtn;
        private TextBox calibInfoBox;
        private TableLayoutPanel tableLayoutPanel3;
        private CheckBox wipeOutCheck;
        private DataGridViewTextBoxColumn NameCol;
        private DataGridViewTextBoxColumn FirmVersionCol;
        private DataGridViewTextBoxColumn LocationCol;
        private DataGridViewTextBoxColumn MAC;
        private FlowLayoutPanel flowLayoutPanel4;
        private Label debugLabel;
        private CheckBox FilterLCDcBox;
        /// <summary>
        /// Masked so only the last three hex digits can be edited. SelectionChanged enables it only
        /// for LCD and FRT rows, and ConfigBtn_Click includes the MAC only when it is enabled.
        /// </summary>
        private MaskedTextBox MacConfigTBox;
        private Label label6;
        private Button ledCalibButton;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem exportLOGToolStripMenuItem;
        private FlowLayoutPanel flowLayoutPanel3;
        private Label label5;
        /// <summary>
        /// Written by a DoWork handler on the worker thread after a zero result. GetError's success
        /// case reads it on the UI thread and then resets it to empty, once RunWorkerCompleted
        /// runs.
        /// </summary>
        public string newVersion = "";

        #endregion
        #region Public Fields

        /// <summary>
        /// Path of a firmware file picked with FirmButton, handed to setFirmFile by each DoWork
        /// handler. RunWorkerCompleted sets it to empty and then, outside test mode, to null;
        /// startButton_Click tests for null to decide whether the grid selection supplies the port.
        /// </summary>
        public string tempPathString;
        /// <summary>
        /// Port or address of the device being worked on, copied from grid column 2. For network
        /// LCD and FRT updates, DoWork appends '#' and the MAC to it. It is cleared after a clock
        /// sync and after a completed run outside test mode.
        /// </summary>
        public string targetPort;
        /// <summary>
        /// Model name that picks the switch branch in startButton_Click. A name containing
        /// BIx12-LCD or IC1020FRT is first narrowed to that exact string so it matches a case
        /// label.
        /// </summary>
        public string descript;
        public bool calibStarted;
        /// <summary>
        /// Static text buffer for the information box. ShowInfoMessage appends to it, ClearTodo
        /// empties it, and ProgressChanged and the button handlers copy it into deviceInfoTB.
        /// Because it is static, all instances of the form share one buffer.
        /// </summary>
        public static string infoBoxString;
        /// <summary>
        /// debugMode suppresses GetError's message boxes, developMode lets a custom file path stand
        /// in for the grid selection, LCDPata sets wipeOutSD on LCD and FRT updates, and TestingFR
        /// skips prompts and repeats updates in a loop.
        /// </summary>
        public static bool debugMode;
        public static bool developMode;
        public static bool LCDPata;
        public static bool TestingFR;
        /// <summary>
        /// Run and success counts for the TestingFR loop: counter rises on every completed run,
        /// exitos only on result 0.
        /// </summary>
        public int counter;
        public int exitos;

        #endregion
        #region Constructor

        /// <summary>
        /// Both mode setters run with false so the static flags start cleared, since statics
        /// outlive an earlier instance of the form, and the controls those modes show start hidden.
        /// </summary>
        public BioUpdateF()
        {
            this.InitializeComponent();
            this.calibStarted = false;

            this.startDebug(false);
            this.startDevelop(false);
        }

        #endregion
        #region Methods

        /// <summary>
        /// Hides and disables the logo; a disabled picture box raises no Click, so LogoBox_Click
        /// can no longer open its web page.
        /// </summary>
        public void MakeThisOEM()
        {
            this.LogoBox.Enabled = false;
            this.LogoBox.Visible = false;
        }

        /// <summary>
        /// Shows the manual IP/MAC panel and the mode label. The static LCDPata later sets
        /// wipeOutSD in the LCD and FRT DoWork handlers. With false, the panel and label are
        /// hidden, but the label text is left as it was.
        /// </summary>
        public void startLCDpata(bool flag)
        {
            LCDPata = flag;
            this.debugLabel.Visible = flag;
            this.flowLayoutPanel2.Visible = flag;

            if (flag)
            {
                Program.Logger("LCD MODE ACTIVATED");
                this.debugLabel.Text = "LCD RECOVERY MODE";
            }
        }

        /// <summary>
        /// Shows the production controls, except FirmButton, which is hidden for either flag value.
        /// With true it also detaches the grid double-click, so an update starts only from the
        /// Start button, and it widens the side columns and the form. With false it neither
        /// reattaches the handler nor restores the widths.
        /// </summary>
        public void startDebug(bool flag)
        {
            debugMode = flag;
            this.debugLabel.Visible = flag;
            this.SerieLbl.Visible = flag;
            this.SerieTbox.Visible = flag;
            this.Lotelbl.Visible = flag;
            this.LoteTbox.Visible = flag;
            this.ConfigBtn.Visible = flag;
            this.FirmButton.Visible = false;
            this.groupBox2.Visible = flag;
            this.calibLayout.Visible = flag;
            this.FilterLCDcBox.Visible = flag;

            if (flag)
            {
                this.ledCalibButton.Visible = true;
                this.MacConfigTBox.Visible = true;
                this.incubatorsGridView.CellDoubleClick -= this.incubatorsGridView_CellDoubleClick;

                // These styles are percentages, so 25/50/25 gives the calibration panel a quarter
                // of the width instead of the designer's 5 percent.
                var columnStyles = this.tableLayoutPanelMed.ColumnStyles;
                columnStyles[0].Width = 25;
                columnStyles[1].Width = 50;
                columnStyles[2].Width = 25;
                this.Width = 1100;
                Program.Logger("PRODUCTIVO MODE ACTIVATED");
            }
        }

        /// <summary>
        /// Sets visibility on several of the same controls as startDebug (the label, the lot and
        /// serial fields, CONFIG and FirmButton), so whichever of the two runs last decides their
        /// visibility. This one does show FirmButton.
        /// </summary>
        public void startDevelop(bool flag)
        {
            developMode = flag;
            this.debugLabel.Visible = flag;

            if (flag)
                this.debugLabel.Text = "DESARROLLO";

            this.SerieLbl.Visible = flag;
            this.SerieTbox.Visible = flag;
            this.Lotelbl.Visible = flag;
            this.LoteTbox.Visible = flag;
            this.ConfigBtn.Visible = flag;
            this.FirmButton.Visible = flag;
            if (flag)
            {
                Program.Logger("DEVELOP MODE ACTIVATED");
                this.incubatorsGridView.CellDoubleClick -= this.incubatorsGridView_CellDoubleClick;
                this.MacConfigTBox.Visible = true;
            }
        }


        /// <summary>
        /// Prepares one BackgroundWorker per run, picks a DoWork handler by model name and starts
        /// it; completion comes back through backgroundWorker1_RunWorkerCompleted on the UI thread.
        /// Any exception, including one from an empty selection, is logged and falls through to the
        /// final block that restores the buttons. FirmButton_Click and the TestingFR loop call this
        /// method directly.
        /// </summary>
        private void startButton_Click(object sender, EventArgs e)
        {
            BackgroundWorker bw = new BackgroundWorker();
            try
            {

                bw.WorkerReportsProgress = true;
                bw.WorkerSupportsCancellation = false;
                bw.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);



                // Leftover decrypted files from an earlier run are removed before this run writes
                // its own; RunWorkerCompleted deletes the same three paths afterwards.
                if (File.Exists(Path.GetTempPath() + "decry.dat"))
                {
                    File.Delete(Path.GetTempPath() + "decry.dat");
                }

                if (Directory.Exists(Path.GetTempPath() + "extract"))
                {
                    Directory.Delete(Path.GetTempPath() + "extract", true);
                }

                if (File.Exists(Path.GetTempPath() + "decry.zip"))
                {
                    File.Delete(Path.GetTempPath() + "decry.zip");
                }

                // In develop mode with a custom file, FirmButton_Click has already filled
                // targetPort and descript; otherwise both come from the selected row.
                if (!developMode || this.tempPathString == null)
                {
                    this.targetPort = "";
                    this.targetPort = this.incubatorsGridView.SelectedRows[0].Cells[2].Value.ToString();
                    this.descript = this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString();
                }
       
                // Only test mode stops the service here, and RunWorkerCompleted starts it again
                // only outside test mode.
                if (TestingFR)
                    PararServicio();
               

                // Test mode skips the confirmation so the repeat loop can run unattended.
                DialogResult res;
                if (!TestingFR)
                    res = MessageBox.Show("You are about to update " + this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString() + " incubator firmware at " + this.targetPort + ". \n" +
                "Please make sure that your Internet conection is working \n" +
                "and that the incubator is conected correctly. \n" +
                " \n" +
                " Confirm to start the firmware update process.", "Firmware Update", MessageBoxButtons.YesNo);
                else res = DialogResult.Yes;


                if (res == DialogResult.Yes)
                {
                    // updating stays true until RunWorkerCompleted, or the end of this method when
                    // no worker starts. It keeps the double-click handler and RowsAdded from
                    // starting or re-enabling anything mid-run.
                    Program.updating = true;
                    this.startButton.Enabled = false;
                    this.clockSynButton.Enabled = false;
                    this.deviceInfoTB.Clear();
                    this.ClearTodo();

                    if (TestingFR)
                    {
                        // In test mode the run and success counts go into the buffer ahead of the
                        // 'Selected' line.
                        ShowInfoMessage("Veces ejecutado: " + this.counter.ToString());
                        this.deviceInfoTB.Text = infoBoxString;
                        ShowInfoMessage("Veces exitoso: " + this.exitos.ToString());
                        this.deviceInfoTB.Text = infoBoxString;
                    }


                    Program.Logger("UPDATE "+ this.descript + " at " + this.targetPort);

                    ShowInfoMessage("Selected " + this.descript + " at " + this.targetPort);
                    // ClearTodo has just emptied infoBoxString, so it now holds only the test-mode
                    // counts and the 'Selected' line, which contains descript. A name that merely
                    // contains the model string is thereby narrowed to the exact case label.
                    if (infoBoxString.Contains("BIx12-LCD"))
                        this.descript = "BIx12-LCD";

                    if (infoBoxString.Contains("IC1020FRT"))
                        this.descript = "IC1020FRT";

                    this.deviceInfoTB.Text = infoBoxString;

                    // A name that matches no case starts no worker, so the final block below
                    // re-enables the buttons without showing any message.
                    switch (this.descript)
                    {
                        case "BIx12":
                            bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkFRLC);
                            bw.RunWorkerAsync();
                            break;
                        case "IC1020FR":
                            bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkFR);
                            bw.RunWorkerAsync();
                            break;
                        case "BIx12-LCD":
                            DialogResult resLCD = DialogResult.Yes;
                            // IsUpdateNecessary is called with the port before the run. The
                            // long-duration prompt appears only when it returns true, and
                            // declining starts no worker. Column 3, the MAC, becomes e.Argument,
                            // which DoWork appends to the port after '#'.
                            if (new IncubadoraFRLCD().IsUpdateNecessary(this.targetPort))
                                resLCD = MessageBox.Show("This firmware version will take longer than usual (~30minutes). \n" +
                                    " Please avoid using a wireless conection for this update. \n" +
                                    " Confirm to start the firmware update process.", "Firmware Update", MessageBoxButtons.YesNo);

                            if (resLCD == DialogResult.Yes)
                            {
                                bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkFRLCD);
                                bw.RunWorkerAsync(this.incubatorsGridView.SelectedRows[0].Cells[3].Value);
                            }
                            // This runs as soon as RunWorkerAsync returns, while the worker is
                            // still going, and also when the prompt was declined.
                            File.Delete(Path.GetTempPath() + "firmwarepantalla.dat");
                            break;
                        case "BIx3":
                            bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkMiniBIO);
                            bw.RunWorkerAsync();
                            break;
                        case "BIx2":
                            bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkNanoBio);
                            bw.RunWorkerAsync();
                            break;
                        case "PROx3":
                            bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkMiniPRO);
                            bw.RunWorkerAsync();
                            break;
                        case "IC1020FRT":
                            DialogResult resFRT = DialogResult.Yes;
                   
                            if (new IncubadoraFRT().IsUpdateNecessary(this.targetPort))
                                resFRT = MessageBox.Show("This firmware version will take longer than usual (~30minutes). \n" +
                                    " Please avoid using a wireless conection for this update. \n" +
                                    " Confirm to start the firmware update process.", "Firmware Update", MessageBoxButtons.YesNo);

                            if (resFRT == DialogResult.Yes)
                            {
                                bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkFRT);
                                bw.RunWorkerAsync(this.incubatorsGridView.SelectedRows[0].Cells[3].Value);
                            }
                            File.Delete(Path.GetTempPath() + "firmwarepantalla.dat");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Exception: " + ex.Message);
            }
            // With no worker running (a declined prompt or an exception), RunWorkerCompleted never
            // gives the buttons back.
            if (Program.updating && !bw.IsBusy)
            {
                Program.updating = false;
                this.startButton.Enabled = true;
                this.clockSynButton.Enabled = true;
            }
        }

        /// <summary>
        /// Runs the clock sync synchronously on the UI thread, so the form does not repaint until
        /// the device call returns. Only Program.updating is set here; Start is never disabled.
        /// Both are given back before GetError shows the result.
        /// </summary>
        private void clockSynButton_Click(object sender, EventArgs e)
        {
            try
            {
                this.targetPort = this.incubatorsGridView.SelectedRows[0].Cells[2].Value.ToString();
                this.descript = this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString();
                
                if (this.descript.Contains("BIx12-LCD"))
                    this.descript = "BIx12-LCD";

                if (this.descript.Contains("IC1020FRT"))
                    this.descript = "IC1020FRT";

                if (MessageBox.Show("You are about to set the " + this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString() + " incubator at " + this.targetPort + " clock to have \n" +
                    "the following date and time: " + DateTime.Now.ToString() + "\n" +
                    " \n" +
                    " Confirm to start the ClockSync process.", "ClockSync", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Program.updating = true;
                    this.ClearTodo();
                    this.deviceInfoTB.Clear();

                    Program.Logger("ClockSync  " + this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString() + " at " + this.targetPort);

                    ShowInfoMessage("ClockSync  " + this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString() + " at " + this.targetPort);

                    this.deviceInfoTB.Text = infoBoxString;

                    // Keeps the sync-failure code only on the default branch, which has already
                    // reported INCUBATOR_NOT_SUPPORTED, so in that case the user sees both
                    // messages in turn.
                    int result=(int)GlobalError.CLOCK_SYNCHRONIZATION_FAIL;

                    switch (this.descript)
                    {
                        case "BIx12":

                            IncubadoraTexas texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.IC1020FRLC, this.targetPort);
                            result = texas.ClockSync();
                            break;
                        case "IC1020FR":
                            IncubadoraFR IFR = new IncubadoraFR();
                            result = IFR.ClockSync(this.targetPort);
                            break;
                        case "BIx12-LCD":
                            IncubadoraFRLCD IFRLCD = new IncubadoraFRLCD();
                            result = IFRLCD.ClockSync(this.targetPort); 
                            break;
                        case "BIx3":

                            IncubadoraTexas texas1 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, this.targetPort);
                            result = texas1.ClockSync();

                            break;
                        case "BIx2":

                            IncubadoraTexas texas2 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO, this.targetPort);
                            result = texas2.ClockSync();

                            break;
                        case "PROx3":

                            IncubadoraTexas texas3 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, this.targetPort);
                            result = texas3.ClockSync();

                            break;
                        case "IC1020FRT":
                            IncubadoraFRT IFRT = new IncubadoraFRT();
                            result = IFRT.ClockSync(this.targetPort);
                            break;
                        default:
                            // Reusing the completion handler shows the message and also, outside
                            // test mode, deletes the temporary files, starts the service, and
                            // resets targetPort and descript, just as after an update.
                            this.backgroundWorker1_RunWorkerCompleted(null, new RunWorkerCompletedEventArgs((int)BioUpdateF.GlobalError.INCUBATOR_NOT_SUPPORTED, null, false));
                            break;
                    }

                    // Only Clock Sync and FirmButton are enabled here, since Start was not
                    // disabled by this handler.
                    this.clockSynButton.Enabled = true;
                    this.FirmButton.Enabled = true;

                    this.progressBar.Value = 0;
                    Program.updating = false;
       

                    this.GetError(result);
                }
                
                // Cleared on both outcomes so a later operation cannot pick up this device from
                // the fields.
                this.descript = "";
                this.targetPort = "";
            }
            catch (Exception ex)
            {
                Program.Logger("Exception :" + ex.Message);
            }
        }

        /// <summary>
        /// Turns a result code into a message, logs it with the code and a separator line, and
        /// appends it to the information box. The message box is skipped in test mode and in debug
        /// mode, so those runs show results only in the box and the log. A code with no case
        /// produces an empty message.
        /// </summary>
        private void GetError(int errorCode)
        {
            string temp_string = "";
            switch (errorCode)
            {
                case (-14):
                    temp_string = "An error has ocurred during DFU verification.";
                    break;
                case (-13):
                    temp_string = "An error has ocurred during DFU verification.";
                    break;
                case (-12):
                    temp_string = "An error has ocurred during DFU download.";
                    break;
                case (-11):
                    temp_string = "DFU_ERR_STALL";
                    break;
                case (-10):
                    temp_string = "DFU Timeout";
                    break;
                case (-9):
                    temp_string = "DFU_ERR_DISCONNECTED";
                    break;
                case (-8):
                    temp_string = "DFU_ERR_INVALID_SIZE";
                    break;
                case (-7):
                    temp_string = "DFU_ERR_INVALID_ADDR";
                    break;
                case (-6):
                    temp_string = "DFU_ERR_INVALID_FORMAT";
                    break;
                case (-5):
                    temp_string = "DFU mode unsuported";
                    break;
                case (-4):
                    temp_string = "An unknown DFU error has ocurred.";
                    break;
                case (-3):
                    temp_string = "DFU mode was not found.";
                    break;
                case (-2):
                    temp_string = "An error has ocurred during DFU memory erase.";
                    break;
                case (-1):
                    temp_string = "An error has ocurred with DFU handle.";
                    break;
                case (0):
                    // The version is shown only when the stored name contains '-R'; any other name
                    // is dropped and the text reads just "Success!".
                    if (newVersion.Split(new string[] { "-R" }, StringSplitOptions.None).Length > 1) // Solo para la nueva nomenclatura
                    {
                        try
                        {
                            newVersion = newVersion.Split(new string[] { "-R" }, StringSplitOptions.None)[1];
                            newVersion = newVersion.Split('.')[0] + "." + newVersion.Split('.')[1] + "." + newVersion.Split('.')[2] + "." + newVersion.Split('.')[3];
                            newVersion = " \nFirmware updated to: " + newVersion;
                        }
                        catch (Exception ex)
                        {
                            Program.Logger("Excepcion nombre firm:" + ex.Message);
                            newVersion = "";
                        }
                    }
                    else newVersion = "";


                    temp_string = "Success!" + newVersion;
                    // Reset so a later zero result with no new version cannot repeat this one.
                    newVersion = "";
                    break;
                case (1):
                    temp_string = "An error has ocurred during lot/serial assignation";
                    break;
                case (2):
                    temp_string = "An error has ocurred during file download.";
                    break;
                case (3):
                    // Codes 3 to 7 describe configuration outcomes. ConfigBtn_Click advances the
                    // serial on 0 or 3, and the MAC only on 3.
                    temp_string = "Lote, Serie y MAC bien configurados.\nReiniciar para asignar nueva MAC.";
                    break;
                case (4):
                    temp_string = "Lote y serie bien configurados.\nMAC ya asignada.";
                    break;
                case (5):
                    temp_string = "Lote y serie bien configurados.\nMAC ERROR";
                    break;
                case (6):
                    temp_string = "Serie bien configurado. LOTE ERROR";
                    break;
                case (7):
                    temp_string = "ERROR al asignar Serial.";
                    break;
                case (8):
                    temp_string = "Clock Sync Success";
                    break;
                case 10:
                    temp_string = "Incubator not found.";
                    break;
                case (11):
                    temp_string = "The incubator is not responding. Please try shuting down the incubator 10 seconds  and then try again";
                    break;
                case (20):
                    temp_string = "An error has ocurred during Bootloader start.";
                    break;
                case (30):
                    temp_string = "An error has ocurred with the firmware file format.";
                    break;
                case (31):
                    temp_string = "An error has ocurred with the firmware line header.";
                    break;
                case (32):
                    temp_string = "An error has ocurred with the firmware flash adress.";
                    break;
                case (33):
                    temp_string = "An error has ocurred with the firmware flash data type.";
                    break;
                case (34):
                    temp_string = "An error has ocurred with the firmware flash data.";
                    break;
                case (35):
                    temp_string = "An error has ocurred with the firmware segment.";
                    break;
                case (36):
                    temp_string = "An error has ocurred with the firmware CRC.";
                    break;
                case (37):
                    temp_string = "An error has ocurred with the firmware CRC.";
                    break;
                case (50):
                    temp_string = "An error has ocurred during flash memory erasing. \n" + 
                        " Try shutting down a few seconds.";
                    break;
                case (51):
                    temp_string = "An error has ocurred during flash memory writing. \n" +
                        " Try shutting down a few seconds.";
                    break;
                case (52):
                    temp_string = "An error has ocurred during flash memory verification. \n" +
                        " Try shutting down a few seconds.";
                    break;
                case (53):
                    temp_string = "Flash memory verification has failed. \n" +
                        " Try shutting down a few seconds.";
                    break;
                case (60):
                    temp_string = "An error has ocurred during Clock Sync, please try again.";
                    break;
                case (61):
                    temp_string = "An error has ocurred during Clock Setting, please try again.";
                    break;
                case (70):
                    temp_string = "There was a problem conecting to the Incubator, please try again.";
                    break;
                case (71):
                    temp_string = "The updater does not support firmware versions under 1.0.0.19 (yet)";
                    break;
                case (72):
                    temp_string = "The incubator didn't respond on time,please check the conection and try again";
                    break;
                case (73):
                    temp_string = "The command mount failed, please try again later.";
                    break;
                case (74):
                    temp_string = "A command failed during the upgrade.";
                    break;
                case (75):
                    temp_string = "There was a problem with the updater file. Please try again.";
                    break;
                case (76):
                    temp_string = "There was a problem reading the screen files.";
                    break;
                case (77):
                    temp_string = "There was a problem during the screen version upgrade. Please try again.";
                    break;
                case (78):
                    temp_string = "There was a problem during the firmware version upgrade. Please try again.";
                    break;
                case (79):
                    temp_string = "There is a Biological Indicator in progress";
                    break;
                case (80):
                    temp_string = "There is a Hygiene Indicator in progress";
                    break;
                case (81):
                    temp_string = "Please, press the Seltator button in your IC1020FRLCD screen to enter the information screen and try again.";
                    break;
                case (82):
                    temp_string = "Failed to recieve the bootp packet from the incubator. \nYour router or firewall may be blocking them. \nPlease check your configuration and/or your network infrastructure and try again.";
                    break;
                case (85):
                    temp_string = "Incubator not supported";
                    break;
                case (90):
                    temp_string = "PARAMETER_ERROR";
                    break;
                case (96):
                    temp_string = "A DLL error has ocurred. \n" +
                        " Please reinstall the application.";
                    break;
                case (97):
                    temp_string = "An error has ocurred while finding the ports.";
                    break;
                case (98):
                    temp_string = "An error has ocurred while closing the ports.";
                    break;
                case (99):
                    temp_string = "An error has ocurred during reboot.";
                    break;
                case (100):
                    temp_string = "Unexpected exit. Please try shuting down the incubator 10 seconds and then try again";
                    break;
                default:
                    break;
            }
            Program.Logger(temp_string + " | ERRORCODE: " + errorCode.ToString());
            Program.Logger("##################################################\n");
            this.deviceInfoTB.AppendText("\r\n" + temp_string);

            if (!TestingFR)
                if (!debugMode)
                    MessageBox.Show(temp_string);
        }


        /// <summary>
        /// Empties the shared buffer before the box is refreshed from it, so text from the previous
        /// operation cannot reappear on the next progress report.
        /// </summary>
        private void ClearTodo()
        {
            infoBoxString = "";
            this.deviceInfoTB.Text = infoBoxString;
            this.calibInfoBox.Text = "";
            this.calibInfoBox.Clear();
        }

        /// <summary>
        /// Static, so callers need no form instance. Text appended here reaches the screen only
        /// when a handler copies infoBoxString into deviceInfoTB, for example on each progress
        /// report.
        /// </summary>
        public static void ShowInfoMessage(string info)
        {
            infoBoxString = infoBoxString + info + "\r\n";
        }

        #region DataGridView Methods

        /// <summary>
        /// For an "IP" row, the location holds the address followed by 17 more characters, the last
        /// 12 being the MAC. For a 30-character location, cell 2 gets the first 13 characters, cell
        /// 3 the last 12, and the 5 between go to neither. An IP location shorter than 17
        /// characters throws from Substring. Adding the row fires RowsAdded.
        /// </summary>
        public void AddIncubatorRow(string nameD, string firmVer, string location)
        {
            DataGridViewRow newRow = new DataGridViewRow();
            newRow.CreateCells(this.incubatorsGridView);
            newRow.Cells[0].Value = nameD;
            newRow.Cells[1].Value = firmVer;
            if (firmVer == "IP")
                newRow.Cells[2].Value = location.Substring(0, location.Length - 17);
            else
                newRow.Cells[2].Value = location;
            if (firmVer == "IP")
                newRow.Cells[3].Value = location.Substring(location.Length - 12);
            else
                newRow.Cells[3].Value = "";

            this.incubatorsGridView.Rows.Add(newRow);
        }

        /// <summary>
        /// Any exception from Remove is logged instead of thrown. RowsRemoved then disables the
        /// buttons if the grid has become empty.
        /// </summary>
        public void DeleteRow(DataGridViewRow deletedRow)
        {
            try
            {
                this.incubatorsGridView.Rows.Remove(deletedRow);
            }
            catch (Exception ex)
            {
                Program.Logger("Excepcion:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the grid's own collection rather than a copy, so changes made through it change
        /// the grid.
        /// </summary>
        public DataGridViewRowCollection getAllRows()
        {
            return this.incubatorsGridView.Rows;
        }
        /// <summary>
        /// Builds a row exactly as AddIncubatorRow does, then compares name, connection and location
        /// only. The MAC column is not compared.
        /// </summary>
        public bool Existe(string nameD, string firmVer, string location)
        {
            bool temp = false;
            DataGridViewRow newRow = new DataGridViewRow();
            newRow.CreateCells(this.incubatorsGridView);
            newRow.Cells[0].Value = nameD;
            newRow.Cells[1].Value = firmVer;

            if (firmVer == "IP")
                newRow.Cells[2].Value = location.Substring(0, location.Length - 17);
            else
                newRow.Cells[2].Value = location;

            if (firmVer == "IP")
                newRow.Cells[3].Value = location.Substring(location.Length - 12);
            else
                newRow.Cells[3].Value = "";

            // Every row is scanned with no early exit. Each compared cell must hold a value, since
            // ToString is called on it directly; AddIncubatorRow always fills all three.
            foreach (DataGridViewRow r in this.incubatorsGridView.Rows)
            {
                if (r.Cells[0].Value.ToString() == newRow.Cells[0].Value.ToString() &&
                    r.Cells[1].Value.ToString() == newRow.Cells[1].Value.ToString() &&
                    r.Cells[2].Value.ToString() == newRow.Cells[2].Value.ToString()
                    )
                {
                    temp = true;
                }
            }

            return temp;
        }

        public void ClearTable()
        {
            this.incubatorsGridView.Rows.Clear();
        }

        public int CountRows()
        {
            return this.incubatorsGridView.Rows.Count;
        }

        #endregion

        /// <summary>
        /// Stops the service named here unless it is already stopped, waiting up to 5000 ms.
        /// WaitForStatus throws when the wait runs out, and that or any failure to stop is logged
        /// and shown in a message box rather than thrown. Of the code here, only test-mode runs
        /// call it, before an update.
        /// </summary>
        public static void PararServicio()
        {
            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("IncubatorFinder");
            int millisec = 5000;
            
            if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(millisec);

                    service.Stop();
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    Program.Logger("Exception: " + ex.Message);
                    Program.Logger("There was a problem stopping the IncubatorFinder service");
                    MessageBox.Show("There was a problem restarting the IncubatorFinder service");
                }
            }
        }

        /// <summary>
        /// Returns true when the service was already running or reached Running within 5000 ms, and
        /// false after any exception from Start or from the wait. RunWorkerCompleted calls it after
        /// every run outside test mode.
        /// </summary>
        private static bool IniciarServicio()
        {
            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("IncubatorFinder");
            int millisec = 5000;

            if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(millisec);

                    service.Start();
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                    return true;
                }
                catch (Exception ex)
                {
                    Program.Logger("Exception: " + ex.Message);
                    Program.Logger("There was a problem starting the IncubatorFinder service");
                    MessageBox.Show("There was a problem starting IncubatorFinder service");
                    return false;
                }
            }
            return true;
        }

        private void BioUpdateF_FormClosing(object sender, FormClosingEventArgs e)
        {
            Program.Logger("Programa cerrado @");
        }

        private void BioUpdateF_Load(object sender, EventArgs e)
        {

        }

        private void bioUpBox_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Start and Clock Sync are enabled here only while no operation runs, so rows that arrive
        /// during an update leave the buttons disabled until that operation gives them back.
        /// </summary>
        private void incubatorsGridView_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            if (this.CountRows() > 0 && !Program.updating)
            {
                this.startButton.Enabled = true;
                this.clockSynButton.Enabled = true;
                
            }
        }

        /// <summary>
        /// Disables both buttons once the last row is gone, since every action reads the selected
        /// row.
        /// </summary>
        private void incubatorsGridView_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            if (this.CountRows() == 0)
            {
                this.startButton.Enabled = false;
                this.clockSynButton.Enabled = false;
                
            }
        }

        /// <summary>
        /// Opens the web page in the default browser, but only outside debug and develop modes.
        /// </summary>
        private void LogoBox_Click(object sender, EventArgs e)
        {
            if (!debugMode && !developMode)
                System.Diagnostics.Process.Start("http://www.evnoria.example/");
        }

        /// <summary>
        /// A double click starts the same flow as Start unless an operation is already running.
        /// startDebug(true) and startDevelop(true) detach this handler.
        /// </summary>
        private void incubatorsGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (!Program.updating)
                this.startButton_Click(sender, e);
        }

        /// <summary>
        /// Runs on the worker thread. The device object is built here, given the custom file path,
        /// and its int result is stored in e.Result for RunWorkerCompleted. Each DoWork handler
        /// below repeats this pattern and differs only in the device class and model.
        /// </summary>
        private void backgroundWorker1_DoWorkFRLC(object sender, DoWorkEventArgs e)
        {
            IncubadoraBase IFR = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.IC1020FRLC, this.targetPort);
            ((IncubadoraTexas)IFR).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;

            e.Result = ((IncubadoraTexas)IFR).UpdateFirm(worker, e);

            // The new version is read only on success, for GetError's success text.
            if ((int)e.Result == 0)
                this.newVersion = IFR.GetNewFirmVer();
        }

        /// <summary>
        /// Unlike the other model classes here, this class takes the port on each UpdateFirm call
        /// rather than in its constructor.
        /// </summary>
        private void backgroundWorker1_DoWorkFR(object sender, DoWorkEventArgs e)
        {
            IncubadoraBase I1020FR = new IncubadoraFR();
            ((IncubadoraFR)I1020FR).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;

            e.Result = I1020FR.UpdateFirm(this.targetPort, worker, e);

            if ((int)e.Result == 0)
                this.newVersion = I1020FR.GetNewFirmVer();

        }

        /// <summary>
        /// The port is joined to e.Argument with '#'. From startButton_Click the argument is the
        /// grid's MAC, giving '&lt;address&gt;#&lt;mac&gt;'. From PataConfig_Click, targetPort
        /// already holds '&lt;ip&gt;#&lt;mac&gt;' and no argument is passed, so the null adds
        /// nothing after a trailing '#'. GetLocalIPAddress runs before the update, and wipeOutSD
        /// follows the static LCDPata flag.
        /// </summary>
        private void backgroundWorker1_DoWorkFRLCD(object sender, DoWorkEventArgs e)
        {

            IncubadoraBase IFRLCD = new IncubadoraFRLCD();
            ((IncubadoraFRLCD)IFRLCD).GetLocalIPAddress();
            ((IncubadoraFRLCD)IFRLCD).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;
            ((IncubadoraFRLCD)IFRLCD).wipeOutSD = LCDPata;
            e.Result = IFRLCD.UpdateFirm(this.targetPort + "#" + e.Argument, worker, e);

            if ((int)e.Result == 0)
                this.newVersion = IFRLCD.GetNewFirmVer();
        }

        /// <summary>
        /// Same sequence as the LCD handler, using the FRT class: local address first, then the
        /// file, the wipe flag and the '#'-joined target.
        /// </summary>
        private void backgroundWorker1_DoWorkFRT(object sender, DoWorkEventArgs e)
        {

            IncubadoraBase IFRT = new IncubadoraFRT();
            ((IncubadoraFRT)IFRT).GetLocalIPAddress();
            ((IncubadoraFRT)IFRT).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;
            ((IncubadoraFRT)IFRT).wipeOutSD = LCDPata;
            e.Result = IFRT.UpdateFirm(this.targetPort + "#" + e.Argument, worker, e);

            if ((int)e.Result == 0)
                this.newVersion = IFRT.GetNewFirmVer();
        }

        /// <summary>
        /// This class takes both model and port in its constructor, so UpdateFirm needs only the
        /// worker and the event args.
        /// </summary>
        private void backgroundWorker1_DoWorkMiniBIO(object sender, DoWorkEventArgs e)
        {
            IncubadoraBase Minibio = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, this.targetPort);
            ((IncubadoraTexas)Minibio).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;

            e.Result = ((IncubadoraTexas)Minibio).UpdateFirm(worker, e);

            if ((int)e.Result == 0)
                this.newVersion = Minibio.GetNewFirmVer();
            
        }

        /// <summary>
        /// Same as the MINIBIO handler, with the NANOBIO model.
        /// </summary>
        private void backgroundWorker1_DoWorkNanoBio(object sender, DoWorkEventArgs e)
        {
            IncubadoraBase Nanobio = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO, this.targetPort);
            ((IncubadoraTexas)Nanobio).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;

            e.Result = ((IncubadoraTexas)Nanobio).UpdateFirm(worker, e);

            if ((int)e.Result == 0)
                this.newVersion = Nanobio.GetNewFirmVer();
        }

        /// <summary>
        /// Same as the MINIBIO handler, with the MINIPRO model.
        /// </summary>
        private void backgroundWorker1_DoWorkMiniPRO(object sender, DoWorkEventArgs e)
        {
            IncubadoraBase Minipro = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, this.targetPort);
            ((IncubadoraTexas)Minipro).setFirmFile(this.tempPathString);

            BackgroundWorker worker = sender as BackgroundWorker;

            e.Result = ((IncubadoraTexas)Minipro).UpdateFirm(worker, e);

            if ((int)e.Result == 0)
                this.newVersion = Minipro.GetNewFirmVer();
        }

        /// <summary>
        /// Raised on the UI thread when the worker reports. Besides moving the bar, it refreshes
        /// the box from infoBoxString, which is how lines added during the run become visible. The
        /// percentage must lie within the bar's default 0 to 100 range, or setting Value throws.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBar.Value = e.ProgressPercentage;
            this.deviceInfoTB.Text = infoBoxString;
        }

        /// <summary>
        /// Also called directly with a null sender to report INCUBATOR_NOT_SUPPORTED. If DoWork
        /// threw, the run is reported as UNEXPECTED_EXIT, since reading e.Result would rethrow the
        /// worker's exception.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Program.Logger("Exception: " + e.Error.Message);
                e = new RunWorkerCompletedEventArgs((int)GlobalError.UNEXPECTED_EXIT, null, false);
            }
            // Used only by the test-mode wait below: 20 seconds normally, or 120 after a
            // successful update to a target containing '192'.
            int secs = 20;
            this.tempPathString = "";

            this.GetError((int)e.Result);

            if (this.targetPort.Contains("192") && (int)e.Result == 0)
            {
                secs = 120;
            }

            if ((int)e.Result == 0)
                exitos++;

            this.progressBar.Value = 0;
            this.startButton.Enabled = true;
            this.clockSynButton.Enabled = true;

            // A short pause before the temporary files are deleted. Deletion failures are only
            // logged, so a locked file does not stop the rest of the cleanup.
            Thread.Sleep(300);   
            
            try
            {
                if (File.Exists(Path.GetTempPath() + "decry.dat"))
                {
                    File.Delete(Path.GetTempPath() + "decry.dat");
                }

                if (Directory.Exists(Path.GetTempPath() + "extract"))
                {
                    Directory.Delete(Path.GetTempPath() + "extract", true);
                }

                if (File.Exists(Path.GetTempPath() + "decry.zip"))
                {
                    File.Delete(Path.GetTempPath() + "decry.zip");
                }
            }
            catch (Exception ex)
            {
                Program.Logger("Exception: " + ex.Message);
                Program.Logger("ERROR borrando archivos.");
            }

            // Outside test mode the run ends here: the service is started again, updating is
            // cleared and the selection fields are reset. In test mode updating stays set, so the
            // double-click and RowsAdded handlers stay gated across the whole loop.
            if (!TestingFR)
            {
                IniciarServicio();
                Program.updating = false;
                this.tempPathString = null;
                descript = "";
                targetPort = "";
            }

            if (TestingFR)
            {
                this.counter++;
                Program.Logger(this.counter.ToString() + " veces ejecutada");
                Program.Logger(this.exitos.ToString() + " veces éxitos");
                // Busy-waits on the UI thread for secs seconds, during which the form does not
                // respond, then starts the next run. Outside develop mode that call re-reads the
                // selected row.
                DateTime t = DateTime.Now;
                do
                {
                } while (t.AddSeconds(secs) > DateTime.Now);
                this.startButton_Click(sender,e);
            }
            
        }

        /// <summary>
        /// Returns the chosen path, or an empty string when the dialog is cancelled. The first
        /// filter offers .crypt files and files ending in '-e.hex'.
        /// </summary>
        private string OpenFirmDialog()
        {
            string temp_path = "";
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            openFileDialog1.Filter = "Firmware|*.crypt;*-e.hex|All Files (*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                temp_path = openFileDialog1.FileName;
            }
            return temp_path;

        }

        private void BioUpdateF_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void BioUpdateF_KeyPress(object sender, KeyPressEventArgs e)
        {
           
        }

        private void BioUpdateF_KeyUp(object sender, KeyEventArgs e)
        {
           
        }

        /// <summary>
        /// Writes the lot, the serial and, for LCD and FRT rows, a MAC to the selected device, and
        /// syncs its clock, all synchronously on the UI thread. Each step's code goes through
        /// GetError, so the user sees two results. When the handler returns normally, the buttons
        /// and Program.updating are restored on every path, including the empty-field path.
        /// </summary>
        private void ConfigBtn_Click(object sender, EventArgs e)
        {
            
            if (this.LoteTbox.Text != "" && this.SerieTbox.Text != "")
            {
                this.deviceInfoTB.Clear();
                this.targetPort = "";
                this.targetPort = this.incubatorsGridView.SelectedRows[0].Cells[2].Value.ToString();
                string nameD = this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString();

                string macString = this.MacConfigTBox.Text;

                // A MAC box that is enabled but not completely filled (17 characters with dashes)
                // is reset to the first address of the range before use.
                if (this.MacConfigTBox.Text.Length != 17 && this.MacConfigTBox.Enabled)
                    this.MacConfigTBox.Text =  macString = "70-B3-D5-9C-E0-00";

                if (this.MacConfigTBox.Enabled)
                    macString = "\n" + "MAC: " + macString;
                else
                    macString = "";

                // Pads with leading zeros to four and three characters: lot '7' becomes '0007' and
                // serial '7' becomes '007'. Longer input is left as typed.
                while (this.LoteTbox.Text.Length < 4)
                    this.LoteTbox.Text = "0" + this.LoteTbox.Text;

                while (this.SerieTbox.Text.Length < 3)
                    this.SerieTbox.Text = "0" + this.SerieTbox.Text;

                if (MessageBox.Show("You are about to set the incubator to have \n" +
                    "the following \n" +
                    "LOTE: " + this.LoteTbox.Text + "\n" + "SERIE: " + this.SerieTbox.Text + macString + "\n" +
                    " \n" +
                    " Confirm to start the config process.", "CONFIG", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                {
                    Program.updating = true;
                    this.startButton.Enabled = false;
                    this.clockSynButton.Enabled = false;
                    this.ClearTodo();

                    // Stays CONFIG_ERROR for a name not in the switch, whose default branch reports
                    // INCUBATOR_NOT_SUPPORTED.
                    int result = (int)GlobalError.CONFIG_ERROR;
                    Program.Logger("CONFIG " + nameD + " at " + this.targetPort + " with LOTE: " + this.LoteTbox.Text + " and SERIE " + this.SerieTbox.Text);
                    this.deviceInfoTB.AppendText("Selected " + nameD + " at " + this.targetPort + "\r\n");


                    if (nameD.Contains("BIx12-LCD"))
                        nameD = "BIx12-LCD";

                    if (nameD.Contains("IC1020FRT"))
                        nameD = "IC1020FRT";

                    // LCD and FRT sync the clock first and configure second, while the others do
                    // the reverse. So result below holds ConfigMode's code only for LCD and FRT;
                    // for the other kinds it holds ClockSync's code. The LCD and FRT ConfigMode
                    // calls receive the port joined to the MAC text by '@'.
                    switch (nameD)
                    {
                        case "BIx12":
                            IncubadoraTexas texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.IC1020FRLC, this.targetPort);
                            result = texas.ConfigMode(this.LoteTbox.Text, this.SerieTbox.Text);  
                            GetError(result);
                            result = texas.ClockSync();
                            GetError(result);
                            break;
                        case "IC1020FR":
                            IncubadoraFR IFR = new IncubadoraFR();
                            result = IFR.ConfigMode(this.targetPort, this.LoteTbox.Text, this.SerieTbox.Text);
                            GetError(result);
                            result = IFR.ClockSync(this.targetPort);
                            GetError(result);
                            break;
                        case "BIx12-LCD":
                            IncubadoraFRLCD IFRLCD = new IncubadoraFRLCD();
                            result = IFRLCD.ClockSync(this.targetPort);
                            GetError(result);
                            result = IFRLCD.ConfigMode(this.targetPort + "@" + this.MacConfigTBox.Text, this.LoteTbox.Text, this.SerieTbox.Text);
                            GetError(result);
                            break;
                        case "BIx3":

                            IncubadoraTexas texas1 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, this.targetPort);
                            result = texas1.ConfigMode(this.LoteTbox.Text, this.SerieTbox.Text);
                            GetError(result);
                            result = texas1.ClockSync();
                            GetError(result);
                            break;
                        case "BIx2":

                            IncubadoraTexas texas2 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO, this.targetPort);
                            result = texas2.ConfigMode(this.LoteTbox.Text, this.SerieTbox.Text);
                            GetError(result);
                            result = texas2.ClockSync();
                            GetError(result);
                            break;
                        case "PROx3":

                            IncubadoraTexas texas3 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, this.targetPort);
                            result = texas3.ConfigMode(this.LoteTbox.Text, this.SerieTbox.Text);
                            GetError(result);
                            result = texas3.ClockSync();
                            GetError(result);
                            break;
                        case "IC1020FRT":
                            IncubadoraFRT IFRT = new IncubadoraFRT();
                            result = IFRT.ClockSync(this.targetPort);
                            GetError(result);
                            result = IFRT.ConfigMode(this.targetPort + "@" + this.MacConfigTBox.Text, this.LoteTbox.Text, this.SerieTbox.Text);
                            GetError(result);
                            break;
                        default:
                            this.backgroundWorker1_RunWorkerCompleted(null, new RunWorkerCompletedEventArgs((int)BioUpdateF.GlobalError.INCUBATOR_NOT_SUPPORTED, null, false));
                            break;
                    }

                    // The serial advances by one and keeps at least three digits: '007' becomes
                    // '008', and '999' becomes '1000'. Int32.Parse throws on text that is not
                    // digits.
                    if (result == 0 || result == 3)
                    {
                        this.SerieTbox.Text = (Int32.Parse(this.SerieTbox.Text) + 1).ToString("d3");
                    }

                    if (result == 3) // Actualizar mac
                    {
                        // Warns when the box holds the highest value its three editable digits
                        // allow.
                        if (this.MacConfigTBox.Text == "70-B3-D5-9C-EF-FF")
                            MessageBox.Show("MACS MAXIMA ALCANZADA. COMPRAR MAS");

                        // The last four characters are one hex digit, a dash and two more;
                        // removing the dash leaves a three-digit hex number. Worked example: for
                        // '0-0F', '00F' is 15, plus one is 16, 'X3' gives '010', and the text is
                        // rebuilt as '0-10' after the first 13 characters.
                        int temp = Int32.Parse(this.MacConfigTBox.Text.Substring(13).Remove(1, 1), System.Globalization.NumberStyles.HexNumber) + 1;

                        //vuelvo a llevar a hexa con esos 3 caracteres
                        string medio = (temp).ToString("X3");

                        //Reeemplazo el valor de la mac
                        this.MacConfigTBox.Text = this.MacConfigTBox.Text.Substring(0, 13)+medio[0].ToString()+"-"+medio[1].ToString()+medio[2].ToString();
                    }
                }
            }
            else
                MessageBox.Show("Campo LOTE o SERIE vacío");

            this.startButton.Enabled = true;
            this.clockSynButton.Enabled = true;
            Program.updating = false;
        }

        /// <summary>
        /// Visible only in develop mode. Fills targetPort, descript and the custom file path before
        /// calling startButton_Click, whose develop-mode check then keeps them instead of
        /// re-reading the row.
        /// </summary>
        private void FirmButton_Click(object sender, EventArgs e)
        {
            this.targetPort = this.incubatorsGridView.SelectedRows[0].Cells[2].Value.ToString();
            this.descript = this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString();
            this.tempPathString = this.OpenFirmDialog();
            this.startButton_Click(sender, e);
        }

        /// <summary>
        /// Starts an LCD update from the typed IP and MAC instead of a grid row. An IP entry of
        /// seven characters or fewer is replaced by the all-zero address. No argument is passed to
        /// RunWorkerAsync, so DoWork sends '&lt;ip&gt;#&lt;mac&gt;#'. Completion goes through the
        /// same RunWorkerCompleted as a grid-started run.
        /// </summary>
        private void PataConfig_Click(object sender, EventArgs e)
        {
            BackgroundWorker bw = new BackgroundWorker();

            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = false;
            bw.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);

            Program.updating = true;

            if (this.IPTbox.TextLength > 7)
                this.targetPort = this.IPTbox.Text + "#" + this.MACTbox.Text;
            else
                this.targetPort = "0.0.0.0#" + this.MACTbox.Text;

            this.startButton.Enabled = false;
            this.clockSynButton.Enabled = false;
            this.deviceInfoTB.Clear();

            bw.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWorkFRLCD);
            bw.RunWorkerAsync();
            
        }

        /// <summary>
        /// Moves the caret to the end so the newest line stays in view whenever the text is
        /// replaced.
        /// </summary>
        private void deviceInfoTB_TextChanged(object sender, EventArgs e)
        {
            this.deviceInfoTB.SelectionStart = this.deviceInfoTB.Text.Length;
            this.deviceInfoTB.ScrollToCaret();
        }

        /// <summary>
        /// Runs a temperature calibration synchronously on the UI thread. An empty temperature is
        /// accepted only after the user confirms a reprint from the last calibration; declining
        /// shows the empty-temperature message. The buttons and updating are restored on both
        /// paths.
        /// </summary>
        private void calibBtn_Click(object sender, EventArgs e)
        {
            if (this.tempTBox.Text != "" || (this.tempTBox.Text == "" && MessageBox.Show("No se ingresó ninguna temperatura! \r\n Se va a generar un nuevo certificado con la última calibración. \r\n ¿Desea seguir?", "Reimpresión COA", MessageBoxButtons.OKCancel)==System.Windows.Forms.DialogResult.OK))
            {
                this.targetPort = "";
                this.targetPort = this.incubatorsGridView.SelectedRows[0].Cells[2].Value.ToString();
                string nameD = this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString();


                this.calibStarted = true;
                this.calibBtn.Enabled = false;
                this.startButton.Enabled = false;
                this.clockSynButton.Enabled = false;
                this.ledCalibButton.Enabled = false;

                this.ClearTodo();
                this.calibInfoBox.Text = "";
                string res="";

                // Default model name for the certificate; the Texas-class kinds replace it with
                // the device's GetOEM answer.
                string model="SELTATOR";

                if (nameD.Contains("BIx12-LCD"))
                    nameD = "BIx12-LCD";

                if (nameD.Contains("IC1020FRT"))
                    nameD = "IC1020FRT";

                CalibCertif cal = new CalibCertif();

                // When ExistenCertificados reports no templates for this model, the calibration
                // runs only after the user agrees to continue without certificates.
                if (cal.ExistenCertificados(nameD) || (!cal.ExistenCertificados(nameD) && MessageBox.Show("Cuidado! No se encontraron las plantillas de calibración! \r\n No se van a generar los COA. \r\n ¿Desea seguir?", "Faltan plantillas", MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK))
                {
                    Program.Logger("CALIBRATION STARTED " + nameD + " at " + this.targetPort + " with TEMP: " + this.tempTBox.Text);
                    this.calibInfoBox.AppendText("Selected " + nameD + " at " + this.targetPort + "\r\n");

                    switch (nameD)
                    {
                        case "BIx12":
                            IncubadoraTexas texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.IC1020FRLC, this.targetPort);
                            model = texas.GetOEM();
                            res = texas.Calib(this.tempTBox.Text);
                            break;
                        case "IC1020FR":
                            IncubadoraFR IFR = new IncubadoraFR();
                            res = IFR.Calib(this.targetPort, this.tempTBox.Text);
                            break;
                        case "BIx12-LCD":
                            IncubadoraFRLCD IFRLCD = new IncubadoraFRLCD();
                            res = IFRLCD.Calib(this.targetPort, this.tempTBox.Text);
                            break;
                        case "BIx3":
                            IncubadoraTexas texas1 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, this.targetPort);
                            model = texas1.GetOEM();
                            res = texas1.Calib(this.tempTBox.Text);
                            break;
                        case "BIx2":
                            IncubadoraTexas texas2 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO, this.targetPort);
                            model = texas2.GetOEM();
                            res = texas2.Calib(this.tempTBox.Text);
                            break;
                        case "PROx3":
                            IncubadoraTexas texas3 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, this.targetPort);
                            model = texas3.GetOEM();
                            res = texas3.Calib(this.tempTBox.Text);
                            break;
                        case "IC1020FRT":
                            IncubadoraFRT IFRT = new IncubadoraFRT();
                            res = IFRT.Calib(this.targetPort, this.tempTBox.Text);
                            break;
                        default:
                            // res stays empty on this branch, so nothing is appended and no
                            // certificate is attempted.
                            this.backgroundWorker1_RunWorkerCompleted(null, new RunWorkerCompletedEventArgs((int)BioUpdateF.GlobalError.INCUBATOR_NOT_SUPPORTED, null, false));
                            break;
                    }

                    this.deviceInfoTB.AppendText(res);
                    this.calibInfoBox.AppendText(res);
                    Program.Logger(res);

                    // Only a response containing 'DATA' leads to a certificate. The text after the
                    // first 'DATA' is passed on, and the last argument tells HacerCertificado the
                    // temperature was empty, which is the reprint case. For 'OK DATA 1;2', ' 1;2'
                    // is passed.
                    if (res.Contains("DATA") && !cal.HacerCertificado(nameD, res.Split(new string[] { "DATA" }, StringSplitOptions.None)[1], model, this.tempTBox.Text == ""))
                    {
                        MessageBox.Show("Hubo un problema al generar el certificado de calibración. Verificar que existan los COA.");
                    } 
                }
               
            }
            else
                MessageBox.Show("Temperatura vacía");

            this.startButton.Enabled = true;
            this.clockSynButton.Enabled = true;
            this.calibBtn.Enabled = true;
            this.ledCalibButton.Enabled = true;

            Program.updating = false;
        }

        private void flowLayoutPanel3_Paint(object sender, PaintEventArgs e)
        {

        }

        #endregion

        private void tableLayoutPanel3_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Sets the shared filter flag and empties the grid; this handler re-adds no rows.
        /// </summary>
        private void FilterLCDcBox_CheckedChanged(object sender, EventArgs e)
        {
            Program.filterLCD = this.FilterLCDcBox.Checked;
            this.ClearTable();
        }

        private void MacConfigTBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Key values 48 to 57 are the top-row digits. Numpad digits, A to F and the editing keys
            // are also let through, and any other key is suppressed. The mask's ">" upper-cases letters.
            if ((e.KeyValue < 48 || e.KeyValue > 57)) //number
            { //if not number
                if (!(e.KeyCode == Keys.NumPad0 || e.KeyCode == Keys.NumPad1 || e.KeyCode == Keys.NumPad2 || e.KeyCode == Keys.NumPad3 || e.KeyCode == Keys.NumPad4 || e.KeyCode == Keys.NumPad5 || 
                    e.KeyCode == Keys.NumPad6 || e.KeyCode == Keys.NumPad7 || e.KeyCode == Keys.NumPad8 || e.KeyCode == Keys.NumPad9 ||
                    e.KeyCode == Keys.A || e.KeyCode == Keys.B || e.KeyCode == Keys.C || e.KeyCode == Keys.D || e.KeyCode == Keys.E || e.KeyCode == Keys.F ||
                    e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)) //numpad number, hex letter or editing key
                { //if not numpad number, hex letter or editing key
                    e.SuppressKeyPress = true;
                }
            }
        }

        private void incubatorsGridView_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
          
        }

        /// <summary>
        /// Enables MAC entry only for rows whose name contains 'LCD' or 'FRT', the two kinds whose
        /// ConfigMode receives the MAC. With no selection, the box keeps its current state.
        /// </summary>
        private void incubatorsGridView_SelectionChanged(object sender, EventArgs e)
        {
            if (this.incubatorsGridView.RowCount > 0 && this.incubatorsGridView.SelectedRows.Count > 0)
                if (this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString().Contains("LCD")||
                    this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString().Contains("FRT"))
                {
                    this.MacConfigTBox.Enabled = true;
                }
                else
                {
                    this.MacConfigTBox.Enabled = false;
                }
        }

        /// <summary>
        /// Runs an LED calibration synchronously. When the response mentions calibration, it
        /// appends the response with a timestamp to a text file. Unlike calibBtn_Click it needs no
        /// temperature, and it also locks CONFIG while it runs.
        /// </summary>
        private void ledCalibButton_Click(object sender, EventArgs e)
        {
            this.targetPort = "";
            this.targetPort = this.incubatorsGridView.SelectedRows[0].Cells[2].Value.ToString();
            string nameD = this.incubatorsGridView.SelectedRows[0].Cells[0].Value.ToString();


            this.calibStarted = true;
            this.calibBtn.Enabled = false;
            this.startButton.Enabled = false;
            this.clockSynButton.Enabled = false;
            this.ledCalibButton.Enabled = false;
            this.ConfigBtn.Enabled = false;

            this.ClearTodo();
            this.calibInfoBox.Text = "";
            this.calibInfoBox.Clear();
            string res = "";


            Program.Logger("LED CALIBRATION STARTED " + nameD + " at " + this.targetPort);
            this.calibInfoBox.AppendText("Selected " + nameD + " at " + this.targetPort + "\r\n");

            if (nameD.Contains("BIx12-LCD"))
                nameD = "BIx12-LCD";

            if (nameD.Contains("IC1020FRT"))
                nameD = "IC1020FRT";

            switch (nameD)
            {
                case "BIx12":
                    IncubadoraTexas texas = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.IC1020FRLC, this.targetPort);
                    res = texas.LedCalib();
                    break;
                case "IC1020FR":
                    IncubadoraFR IFR = new IncubadoraFR();
                    res = IFR.LedCalib(this.targetPort);
                    break;
                case "BIx12-LCD":
                    IncubadoraFRLCD IFRLCD = new IncubadoraFRLCD();
                    res = IFRLCD.LedCalib(this.targetPort);
                    break;
                case "BIx3":
                    IncubadoraTexas texas1 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIBIO, this.targetPort);
                    res = texas1.LedCalib();
                    break;
                case "BIx2":
                    IncubadoraTexas texas2 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.NANOBIO, this.targetPort);
                    res = texas2.LedCalib();
                    break;
                case "PROx3":
                    IncubadoraTexas texas3 = new IncubadoraTexas(IncubadoraTexas.IncubadorasTexas.MINIPRO, this.targetPort);
                    res = texas3.LedCalib();
                    break;
                case "IC1020FRT":
                    IncubadoraFRT IFRT = new IncubadoraFRT();
                    res = IFRT.LedCalib(this.targetPort);
                    break;
                default:
                    // As in the other switches, an unknown name is reported as not supported and
                    // res stays empty, so no file is written.
                    this.backgroundWorker1_RunWorkerCompleted(null, new RunWorkerCompletedEventArgs((int)BioUpdateF.GlobalError.INCUBATOR_NOT_SUPPORTED, null, false));
                    break;
            }

            this.deviceInfoTB.AppendText(res);
            this.calibInfoBox.AppendText(res);
            Program.Logger(res);

            // ToUpper makes the check case-insensitive, so 'Calibracion' matches too.
            if (res.ToUpper().Contains("CALIBRACION") || res.ToUpper().Contains("CALIBRAR"))
            {
                string folderPath = Program.BioUpdateFolder + "\\" + nameD;

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // The file name uses the current date and time with '/' and ':' replaced, since
                // Windows does not allow those characters in file names; the exact form follows
                // the machine's culture. Runs within the same second share one file, and each
                // appends its own line.
                string filepath = folderPath + "\\" + System.DateTime.Now.ToShortDateString().Replace('/', '-') + " " + System.DateTime.Now.ToLongTimeString().Replace(':', '.') + ".txt";

                if (!File.Exists(filepath))
                {
                    File.Create(filepath).Close();
                }
                System.IO.File.AppendAllText(filepath, DateTime.Now.ToLocalTime().ToString() + "\t");
                System.IO.File.AppendAllText(filepath, res + Environment.NewLine);
            }

            this.startButton.Enabled = true;
            this.clockSynButton.Enabled = true;
            this.calibBtn.Enabled = true;
            this.ledCalibButton.Enabled = true;
            ConfigBtn.Enabled = true;

            Program.updating = false;
        }


        /// <summary>
        /// Zips every .txt file whose name contains 'Updater', taken from a folder under the common
        /// application data directory, into a file the user names. The open dialog works as a save
        /// picker because CheckFileExists is off, and a cancelled dialog returns without writing.
        /// Any exception is only logged.
        /// </summary>
        private void exportLOGToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Program.Logger("Extrayendo logs");

                string temp = Directory.GetDirectories(Path.GetTempPath())[0];

                string[] logCollected = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TraceabilitySoftware", "*Updater*.txt");

                string zipPath = "";
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.FileName = "Updater Logs";
                openFileDialog1.Filter = "ZipFile|*.zip";
                openFileDialog1.CheckFileExists = false;
                openFileDialog1.RestoreDirectory = true;



                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    zipPath = openFileDialog1.FileName;
                }

                if (zipPath == "")
                    return;

                // An existing archive is deleted so the zip starts empty instead of adding to old
                // entries.
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(zipPath);

                // The entry name is the part after the last backslash, and a name already in the
                // archive is skipped so two same-named files cannot collide. The empty directory
                // argument stores each entry at the archive root.
                for (int i = 0; i < logCollected.Length; i++)
                    if (!zip.ContainsEntry(logCollected[i].Split(new string[] { "\\" }, StringSplitOptions.None)[(logCollected[i].Split(new string[] { "\\" }, StringSplitOptions.None)).Length - 1]))
                        zip.AddFile(logCollected[i], "");
                
                zip.Save();
                zip.Dispose();
                Program.Logger("Logs extraídos en " + zipPath + ". Results=" + logCollected.Length.ToString());
                MessageBox.Show("Logs Extracted to " + zipPath); 
            }
            catch (Exception ex)
            {
                Program.Logger("Problema al extraer los logs. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the components container, and with it the context menu, before the base form
        /// disposes its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a two-row outer table holds the three-column middle table above the
        /// progress bar. The middle table places the calibration group, the grid column and the
        /// button column at 5, 60 and 35 percent, which startDebug changes. The grid allows only
        /// programmatic edits and single full-row selection, with the MAC column hidden. The MAC
        /// mask fixes every character except the last three, which '&gt;' upper-cases. Start and
        /// Clock Sync start disabled until RowsAdded enables them, and the temperature box takes at
        /// most four characters.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            DataGridViewCellStyle headerCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle nameCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle connectionCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle locationCellStyle = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BioUpdateF));
            this.tableLayoutPanelGrande = new TableLayoutPanel();
            this.progressBar = new ProgressBar();
            this.tableLayoutPanelMed = new TableLayoutPanel();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.incubatorsGridView = new DataGridView();
            this.NameCol = new DataGridViewTextBoxColumn();
            this.FirmVersionCol = new DataGridViewTextBoxColumn();
            this.LocationCol = new DataGridViewTextBoxColumn();
            this.MAC = new DataGridViewTextBoxColumn();
            this.groupBox1 = new GroupBox();
            this.deviceInfoTB = new TextBox();
            this.flowLayoutPanel2 = new FlowLayoutPanel();
            this.label1 = new Label();
            this.IPTbox = new TextBox();
            this.label2 = new Label();
            this.MACTbox = new TextBox();
            this.PataConfig = new Button();
            this.wipeOutCheck = new CheckBox();
            this.tableLayoutPanel3 = new TableLayoutPanel();
            this.flowLayoutPanel3 = new FlowLayoutPanel();
            this.label5 = new Label();
            this.flowLayoutPanel4 = new FlowLayoutPanel();
            this.debugLabel = new Label();
            this.FilterLCDcBox = new CheckBox();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.LogoBox = new PictureBox();
            this.clockSynButton = new Button();
            this.startButton = new Button();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.SerieTbox = new TextBox();
            this.SerieLbl = new Label();
            this.LoteTbox = new TextBox();
            this.Lotelbl = new Label();
            this.MacConfigTBox = new MaskedTextBox();
            this.label6 = new Label();
            this.ConfigBtn = new Button();
            this.FirmButton = new Button();
            this.ledCalibButton = new Button();
            this.groupBox2 = new GroupBox();
            this.calibLayout = new FlowLayoutPanel();
            this.label3 = new Label();
            this.splitter1 = new Splitter();
            this.label4 = new Label();
            this.tempTBox = new TextBox();
            this.calibBtn = new Button();
            this.calibInfoBox = new TextBox();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.exportLOGToolStripMenuItem = new ToolStripMenuItem();
            this.tableLayoutPanelGrande.SuspendLayout();
            this.tableLayoutPanelMed.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            ((ISupportInitialize)this.incubatorsGridView).BeginInit();
            this.groupBox1.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.flowLayoutPanel3.SuspendLayout();
            this.flowLayoutPanel4.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            ((ISupportInitialize)this.LogoBox).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.calibLayout.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanelGrande
            // 
            this.tableLayoutPanelGrande.ColumnCount = 1;
            this.tableLayoutPanelGrande.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanelGrande.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanelGrande.Controls.Add(this.progressBar, 0, 1);
            this.tableLayoutPanelGrande.Controls.Add(this.tableLayoutPanelMed, 0, 0);
            this.tableLayoutPanelGrande.Dock = DockStyle.Fill;
            this.tableLayoutPanelGrande.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            this.tableLayoutPanelGrande.Location = new Point(0, 0);
            this.tableLayoutPanelGrande.Name = "tableLayoutPanelGrande";
            this.tableLayoutPanelGrande.RowCount = 2;
            this.tableLayoutPanelGrande.RowStyles.Add(new RowStyle(SizeType.Percent, 88.99083F));
            this.tableLayoutPanelGrande.RowStyles.Add(new RowStyle(SizeType.Percent, 11.00917F));
            this.tableLayoutPanelGrande.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
            this.tableLayoutPanelGrande.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            this.tableLayoutPanelGrande.Size = new Size(784, 411);
            this.tableLayoutPanelGrande.TabIndex = 1;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(50, 377);
            this.progressBar.Margin = new Padding(50, 3, 50, 3);
            this.progressBar.MarqueeAnimationSpeed = 75;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(684, 21);
            this.progressBar.Style = ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 0;
            // 
            // tableLayoutPanelMed
            // 
            this.tableLayoutPanelMed.ColumnCount = 3;
            this.tableLayoutPanelMed.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5F));
            this.tableLayoutPanelMed.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            this.tableLayoutPanelMed.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            this.tableLayoutPanelMed.Controls.Add(this.tableLayoutPanel1, 1, 0);
            this.tableLayoutPanelMed.Controls.Add(this.tableLayoutPanel2, 2, 0);
            this.tableLayoutPanelMed.Controls.Add(this.groupBox2, 0, 0);
            this.tableLayoutPanelMed.Dock = DockStyle.Fill;
            this.tableLayoutPanelMed.Location = new Point(3, 3);
            this.tableLayoutPanelMed.Name = "tableLayoutPanelMed";
            this.tableLayoutPanelMed.RowCount = 1;
            this.tableLayoutPanelMed.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelMed.Size = new Size(778, 359);
            this.tableLayoutPanelMed.TabIndex = 3;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.incubatorsGridView, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.groupBox1, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel2, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 0, 0);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(41, 3);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 12F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));
            this.tableLayoutPanel1.Size = new Size(460, 353);
            this.tableLayoutPanel1.TabIndex = 3;
            // 
            // incubatorsGridView
            // 
            this.incubatorsGridView.AllowUserToAddRows = false;
            this.incubatorsGridView.AllowUserToDeleteRows = false;
            this.incubatorsGridView.AllowUserToResizeRows = false;
            headerCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerCellStyle.BackColor = SystemColors.Control;
            headerCellStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            headerCellStyle.ForeColor = SystemColors.WindowText;
            headerCellStyle.SelectionBackColor = SystemColors.Highlight;
            headerCellStyle.SelectionForeColor = SystemColors.HighlightText;
            headerCellStyle.WrapMode = DataGridViewTriState.True;
            this.incubatorsGridView.ColumnHeadersDefaultCellStyle = headerCellStyle;
            this.incubatorsGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.incubatorsGridView.Columns.AddRange(new DataGridViewColumn[] { this.NameCol, this.FirmVersionCol, this.LocationCol, this.MAC });
            this.incubatorsGridView.Dock = DockStyle.Fill;
            this.incubatorsGridView.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.incubatorsGridView.Location = new Point(3, 45);
            this.incubatorsGridView.MultiSelect = false;
            this.incubatorsGridView.Name = "incubatorsGridView";
            this.incubatorsGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.incubatorsGridView.Size = new Size(454, 163);
            this.incubatorsGridView.TabIndex = 1;
            this.incubatorsGridView.CellDoubleClick += new DataGridViewCellEventHandler(this.incubatorsGridView_CellDoubleClick);
            this.incubatorsGridView.RowEnter += new DataGridViewCellEventHandler(this.incubatorsGridView_RowEnter);
            this.incubatorsGridView.RowsAdded += new DataGridViewRowsAddedEventHandler(this.incubatorsGridView_RowsAdded);
            this.incubatorsGridView.RowsRemoved += new DataGridViewRowsRemovedEventHandler(this.incubatorsGridView_RowsRemoved);
            this.incubatorsGridView.SelectionChanged += new EventHandler(this.incubatorsGridView_SelectionChanged);
            this.incubatorsGridView.KeyDown += new KeyEventHandler(this.BioUpdateF_KeyDown);
            this.incubatorsGridView.KeyPress += new KeyPressEventHandler(this.BioUpdateF_KeyPress);
            // 
            // NameCol
            // 
            this.NameCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            nameCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            this.NameCol.DefaultCellStyle = nameCellStyle;
            this.NameCol.HeaderText = "Name";
            this.NameCol.Name = "NameCol";
            this.NameCol.Resizable = DataGridViewTriState.False;
            this.NameCol.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // FirmVersionCol
            // 
            this.FirmVersionCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            connectionCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.FirmVersionCol.DefaultCellStyle = connectionCellStyle;
            this.FirmVersionCol.FillWeight = 50F;
            this.FirmVersionCol.HeaderText = "Conection";
            this.FirmVersionCol.Name = "FirmVersionCol";
            this.FirmVersionCol.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // LocationCol
            // 
            this.LocationCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            locationCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.LocationCol.DefaultCellStyle = locationCellStyle;
            this.LocationCol.HeaderText = "Location";
            this.LocationCol.Name = "LocationCol";
            this.LocationCol.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // MAC
            // 
            this.MAC.HeaderText = "MAC";
            this.MAC.Name = "MAC";
            this.MAC.Resizable = DataGridViewTriState.False;
            this.MAC.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.MAC.Visible = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.deviceInfoTB);
            this.groupBox1.Dock = DockStyle.Fill;
            this.groupBox1.Location = new Point(3, 214);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(454, 99);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Information";
            // 
            // deviceInfoTB
            // 
            this.deviceInfoTB.BackColor = SystemColors.ControlLightLight;
            this.deviceInfoTB.CausesValidation = false;
            this.deviceInfoTB.Cursor = Cursors.Arrow;
            this.deviceInfoTB.Dock = DockStyle.Fill;
            this.deviceInfoTB.Enabled = false;
            this.deviceInfoTB.ForeColor = Color.Black;
            this.deviceInfoTB.Location = new Point(3, 16);
            this.deviceInfoTB.Multiline = true;
            this.deviceInfoTB.Name = "deviceInfoTB";
            this.deviceInfoTB.ReadOnly = true;
            this.deviceInfoTB.ShortcutsEnabled = false;
            this.deviceInfoTB.Size = new Size(448, 80);
            this.deviceInfoTB.TabIndex = 2;
            this.deviceInfoTB.TabStop = false;
            this.deviceInfoTB.TextChanged += new EventHandler(this.deviceInfoTB_TextChanged);
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.Controls.Add(this.label1);
            this.flowLayoutPanel2.Controls.Add(this.IPTbox);
            this.flowLayoutPanel2.Controls.Add(this.label2);
            this.flowLayoutPanel2.Controls.Add(this.MACTbox);
            this.flowLayoutPanel2.Controls.Add(this.PataConfig);
            this.flowLayoutPanel2.Controls.Add(this.wipeOutCheck);
            this.flowLayoutPanel2.Dock = DockStyle.Fill;
            this.flowLayoutPanel2.Location = new Point(3, 319);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new Size(454, 31);
            this.flowLayoutPanel2.TabIndex = 4;
            this.flowLayoutPanel2.Visible = false;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 8);
            this.label1.Name = "label1";
            this.label1.Size = new Size(17, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "IP";
            // 
            // IPTbox
            // 
            this.IPTbox.Anchor = AnchorStyles.Left;
            this.IPTbox.Location = new Point(26, 4);
            this.IPTbox.Name = "IPTbox";
            this.IPTbox.Size = new Size(100, 20);
            this.IPTbox.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.Anchor = AnchorStyles.Left;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(132, 8);
            this.label2.Name = "label2";
            this.label2.Size = new Size(30, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "MAC";
            // 
            // MACTbox
            // 
            this.MACTbox.Anchor = AnchorStyles.Left;
            this.MACTbox.Location = new Point(168, 4);
            this.MACTbox.Name = "MACTbox";
            this.MACTbox.Size = new Size(100, 20);
            this.MACTbox.TabIndex = 3;
            // 
            // PataConfig
            // 
            this.PataConfig.Location = new Point(274, 3);
            this.PataConfig.Name = "PataConfig";
            this.PataConfig.Size = new Size(75, 23);
            this.PataConfig.TabIndex = 4;
            this.PataConfig.Text = "LCD";
            this.PataConfig.UseVisualStyleBackColor = true;
            this.PataConfig.Click += new EventHandler(this.PataConfig_Click);
            // 
            // wipeOutCheck
            // 
            this.wipeOutCheck.Anchor = AnchorStyles.Left;
            this.wipeOutCheck.AutoSize = true;
            this.wipeOutCheck.Location = new Point(355, 6);
            this.wipeOutCheck.Name = "wipeOutCheck";
            this.wipeOutCheck.Size = new Size(76, 17);
            this.wipeOutCheck.TabIndex = 5;
            this.wipeOutCheck.Text = "Format SD";
            this.wipeOutCheck.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 0F));
            this.tableLayoutPanel3.Controls.Add(this.flowLayoutPanel3, 1, 0);
            this.tableLayoutPanel3.Controls.Add(this.flowLayoutPanel4, 0, 0);
            this.tableLayoutPanel3.Dock = DockStyle.Fill;
            this.tableLayoutPanel3.Location = new Point(3, 3);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new Size(454, 36);
            this.tableLayoutPanel3.TabIndex = 5;
            this.tableLayoutPanel3.Paint += new PaintEventHandler(this.tableLayoutPanel3_Paint);
            // 
            // flowLayoutPanel3
            // 
            this.flowLayoutPanel3.Controls.Add(this.label5);
            this.flowLayoutPanel3.Dock = DockStyle.Fill;
            this.flowLayoutPanel3.FlowDirection = FlowDirection.TopDown;
            this.flowLayoutPanel3.Location = new Point(457, 3);
            this.flowLayoutPanel3.Name = "flowLayoutPanel3";
            this.flowLayoutPanel3.Size = new Size(1, 30);
            this.flowLayoutPanel3.TabIndex = 5;
            this.flowLayoutPanel3.Paint += new PaintEventHandler(this.flowLayoutPanel3_Paint);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Microsoft Sans Serif", 7.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label5.Location = new Point(3, 0);
            this.label5.Name = "label5";
            this.label5.Size = new Size(107, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "FRLCD not showing?";
            this.label5.Visible = false;
            // 
            // flowLayoutPanel4
            // 
            this.flowLayoutPanel4.Controls.Add(this.debugLabel);
            this.flowLayoutPanel4.Controls.Add(this.FilterLCDcBox);
            this.flowLayoutPanel4.Dock = DockStyle.Fill;
            this.flowLayoutPanel4.FlowDirection = FlowDirection.RightToLeft;
            this.flowLayoutPanel4.Location = new Point(3, 3);
            this.flowLayoutPanel4.Name = "flowLayoutPanel4";
            this.flowLayoutPanel4.Size = new Size(448, 30);
            this.flowLayoutPanel4.TabIndex = 6;
            // 
            // debugLabel
            // 
            this.debugLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.debugLabel.AutoSize = true;
            this.debugLabel.Font = new Font("Microsoft Sans Serif", 20F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.debugLabel.ForeColor = Color.Red;
            this.debugLabel.Location = new Point(238, 0);
            this.debugLabel.Name = "debugLabel";
            this.debugLabel.Size = new Size(207, 31);
            this.debugLabel.TabIndex = 5;
            this.debugLabel.Tag = "";
            this.debugLabel.Text = "PRODUCTIVO";
            this.debugLabel.TextAlign = ContentAlignment.TopRight;
            this.debugLabel.Visible = false;
            // 
            // FilterLCDcBox
            // 
            this.FilterLCDcBox.Anchor = AnchorStyles.Left;
            this.FilterLCDcBox.AutoSize = true;
            this.FilterLCDcBox.Location = new Point(166, 7);
            this.FilterLCDcBox.Name = "FilterLCDcBox";
            this.FilterLCDcBox.Size = new Size(66, 17);
            this.FilterLCDcBox.TabIndex = 6;
            this.FilterLCDcBox.Text = "NO LCD";
            this.FilterLCDcBox.UseVisualStyleBackColor = true;
            this.FilterLCDcBox.Visible = false;
            this.FilterLCDcBox.CheckedChanged += new EventHandler(this.FilterLCDcBox_CheckedChanged);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.LogoBox, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.clockSynButton, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.startButton, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.flowLayoutPanel1, 0, 3);
            this.tableLayoutPanel2.Location = new Point(507, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 4;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 15F));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 15F));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
            this.tableLayoutPanel2.Size = new Size(268, 353);
            this.tableLayoutPanel2.TabIndex = 4;
            // 
            // LogoBox
            // 
            this.LogoBox.Dock = DockStyle.Fill;
            this.LogoBox.Image = BioUpdate.Properties.Resources.logo1;
            this.LogoBox.Location = new Point(3, 3);
            this.LogoBox.Name = "LogoBox";
            this.LogoBox.Size = new Size(262, 117);
            this.LogoBox.SizeMode = PictureBoxSizeMode.CenterImage;
            this.LogoBox.TabIndex = 3;
            this.LogoBox.TabStop = false;
            this.LogoBox.Click += new EventHandler(this.LogoBox_Click);
            // 
            // clockSynButton
            // 
            this.clockSynButton.Anchor = AnchorStyles.Top;
            this.clockSynButton.Enabled = false;
            this.clockSynButton.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.clockSynButton.Location = new Point(74, 185);
            this.clockSynButton.Margin = new Padding(1, 10, 1, 1);
            this.clockSynButton.Name = "clockSynButton";
            this.clockSynButton.Size = new Size(120, 40);
            this.clockSynButton.TabIndex = 4;
            this.clockSynButton.Text = "Clock Sync";
            this.clockSynButton.UseVisualStyleBackColor = true;
            this.clockSynButton.Click += new EventHandler(this.clockSynButton_Click);
            // 
            // startButton
            // 
            this.startButton.Anchor = AnchorStyles.Bottom;
            this.startButton.Enabled = false;
            this.startButton.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.startButton.Location = new Point(74, 125);
            this.startButton.Margin = new Padding(1, 1, 1, 10);
            this.startButton.Name = "startButton";
            this.startButton.Size = new Size(120, 40);
            this.startButton.TabIndex = 0;
            this.startButton.Text = "Start";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new EventHandler(this.startButton_Click);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.SerieTbox);
            this.flowLayoutPanel1.Controls.Add(this.SerieLbl);
            this.flowLayoutPanel1.Controls.Add(this.LoteTbox);
            this.flowLayoutPanel1.Controls.Add(this.Lotelbl);
            this.flowLayoutPanel1.Controls.Add(this.MacConfigTBox);
            this.flowLayoutPanel1.Controls.Add(this.label6);
            this.flowLayoutPanel1.Controls.Add(this.ConfigBtn);
            this.flowLayoutPanel1.Controls.Add(this.FirmButton);
            this.flowLayoutPanel1.Controls.Add(this.ledCalibButton);
            this.flowLayoutPanel1.Dock = DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = FlowDirection.BottomUp;
            this.flowLayoutPanel1.Location = new Point(3, 230);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new Size(262, 120);
            this.flowLayoutPanel1.TabIndex = 5;
            // 
            // SerieTbox
            // 
            this.SerieTbox.Location = new Point(3, 97);
            this.SerieTbox.Name = "SerieTbox";
            this.SerieTbox.Size = new Size(100, 20);
            this.SerieTbox.TabIndex = 5;
            this.SerieTbox.Visible = false;
            // 
            // SerieLbl
            // 
            this.SerieLbl.AutoSize = true;
            this.SerieLbl.Location = new Point(1, 81);
            this.SerieLbl.Margin = new Padding(1, 0, 3, 0);
            this.SerieLbl.Name = "SerieLbl";
            this.SerieLbl.Size = new Size(39, 13);
            this.SerieLbl.TabIndex = 2;
            this.SerieLbl.Text = "SERIE";
            this.SerieLbl.Visible = false;
            // 
            // LoteTbox
            // 
            this.LoteTbox.Location = new Point(3, 58);
            this.LoteTbox.Name = "LoteTbox";
            this.LoteTbox.Size = new Size(100, 20);
            this.LoteTbox.TabIndex = 4;
            this.LoteTbox.Visible = false;
            // 
            // Lotelbl
            // 
            this.Lotelbl.AutoSize = true;
            this.Lotelbl.Location = new Point(3, 42);
            this.Lotelbl.Name = "Lotelbl";
            this.Lotelbl.Size = new Size(35, 13);
            this.Lotelbl.TabIndex = 5;
            this.Lotelbl.Text = "LOTE";
            this.Lotelbl.Visible = false;
            // 
            // MacConfigTBox
            // 
            this.MacConfigTBox.Enabled = false;
            this.MacConfigTBox.Location = new Point(3, 19);
            this.MacConfigTBox.Mask = "7\\0-B3-D5-\\9\\C-E>a->a>a";
            this.MacConfigTBox.Name = "MacConfigTBox";
            this.MacConfigTBox.Size = new Size(105, 20);
            this.MacConfigTBox.TabIndex = 3;
            this.MacConfigTBox.Visible = false;
            this.MacConfigTBox.KeyDown += new KeyEventHandler(this.MacConfigTBox_KeyDown);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(3, 3);
            this.label6.Name = "label6";
            this.label6.Size = new Size(30, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "MAC";
            this.label6.Visible = false;
            // 
            // ConfigBtn
            // 
            this.ConfigBtn.Location = new Point(114, 82);
            this.ConfigBtn.Name = "ConfigBtn";
            this.ConfigBtn.Size = new Size(100, 35);
            this.ConfigBtn.TabIndex = 5;
            this.ConfigBtn.Text = "CONFIG";
            this.ConfigBtn.UseVisualStyleBackColor = true;
            this.ConfigBtn.Visible = false;
            this.ConfigBtn.Click += new EventHandler(this.ConfigBtn_Click);
            // 
            // FirmButton
            // 
            this.FirmButton.Location = new Point(114, 41);
            this.FirmButton.Name = "FirmButton";
            this.FirmButton.Size = new Size(100, 35);
            this.FirmButton.TabIndex = 6;
            this.FirmButton.Text = "Custom Firmware";
            this.FirmButton.UseVisualStyleBackColor = true;
            this.FirmButton.Visible = false;
            this.FirmButton.Click += new EventHandler(this.FirmButton_Click);
            // 
            // ledCalibButton
            // 
            this.ledCalibButton.Location = new Point(220, 82);
            this.ledCalibButton.Name = "ledCalibButton";
            this.ledCalibButton.Size = new Size(100, 35);
            this.ledCalibButton.TabIndex = 8;
            this.ledCalibButton.Text = "LED CALIB";
            this.ledCalibButton.UseVisualStyleBackColor = true;
            this.ledCalibButton.Visible = false;
            this.ledCalibButton.Click += new EventHandler(this.ledCalibButton_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.calibLayout);
            this.groupBox2.Dock = DockStyle.Fill;
            this.groupBox2.Location = new Point(3, 3);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(32, 353);
            this.groupBox2.TabIndex = 5;
            this.groupBox2.TabStop = false;
            // 
            // calibLayout
            // 
            this.calibLayout.Controls.Add(this.label3);
            this.calibLayout.Controls.Add(this.splitter1);
            this.calibLayout.Controls.Add(this.label4);
            this.calibLayout.Controls.Add(this.tempTBox);
            this.calibLayout.Controls.Add(this.calibBtn);
            this.calibLayout.Controls.Add(this.calibInfoBox);
            this.calibLayout.Dock = DockStyle.Fill;
            this.calibLayout.FlowDirection = FlowDirection.TopDown;
            this.calibLayout.Location = new Point(3, 16);
            this.calibLayout.Name = "calibLayout";
            this.calibLayout.Size = new Size(26, 334);
            this.calibLayout.TabIndex = 6;
            this.calibLayout.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label3.ForeColor = Color.Red;
            this.label3.Location = new Point(3, 0);
            this.label3.Name = "label3";
            this.label3.Size = new Size(146, 52);
            this.label3.TabIndex = 3;
            this.label3.Text = "CALIBRACION";
            // 
            // splitter1
            // 
            this.splitter1.BorderStyle = BorderStyle.FixedSingle;
            this.splitter1.Cursor = Cursors.HSplit;
            this.splitter1.Location = new Point(3, 55);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new Size(150, 3);
            this.splitter1.TabIndex = 5;
            this.splitter1.TabStop = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(159, 0);
            this.label4.Name = "label4";
            this.label4.Size = new Size(105, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Temperatura Medida";
            // 
            // tempTBox
            // 
            this.tempTBox.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.tempTBox.Location = new Point(159, 16);
            this.tempTBox.MaxLength = 4;
            this.tempTBox.Name = "tempTBox";
            this.tempTBox.Size = new Size(150, 26);
            this.tempTBox.TabIndex = 0;
            // 
            // calibBtn
            // 
            this.calibBtn.Location = new Point(159, 48);
            this.calibBtn.Name = "calibBtn";
            this.calibBtn.Size = new Size(75, 23);
            this.calibBtn.TabIndex = 1;
            this.calibBtn.Text = "CALIBRAR";
            this.calibBtn.UseVisualStyleBackColor = true;
            this.calibBtn.Click += new EventHandler(this.calibBtn_Click);
            // 
            // calibInfoBox
            // 
            this.calibInfoBox.AcceptsReturn = true;
            this.calibInfoBox.Location = new Point(159, 77);
            this.calibInfoBox.Multiline = true;
            this.calibInfoBox.Name = "calibInfoBox";
            this.calibInfoBox.ScrollBars = ScrollBars.Vertical;
            this.calibInfoBox.Size = new Size(250, 200);
            this.calibInfoBox.TabIndex = 2;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.exportLOGToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(136, 26);
            // 
            // exportLOGToolStripMenuItem
            // 
            this.exportLOGToolStripMenuItem.Name = "exportLOGToolStripMenuItem";
            this.exportLOGToolStripMenuItem.Size = new Size(135, 22);
            this.exportLOGToolStripMenuItem.Text = "Export_LOG";
            this.exportLOGToolStripMenuItem.Click += new EventHandler(this.exportLOGToolStripMenuItem_Click);
            // 
            // BioUpdateF
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ClientSize = new Size(784, 411);
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.Controls.Add(this.tableLayoutPanelGrande);
            this.HelpButton = true;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "BioUpdateF";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SELTATOR® Firmware Update Tool v0.98";
            this.FormClosing += new FormClosingEventHandler(this.BioUpdateF_FormClosing);
            this.Load += new EventHandler(this.BioUpdateF_Load);
            this.KeyDown += new KeyEventHandler(this.BioUpdateF_KeyDown);
            this.KeyPress += new KeyPressEventHandler(this.BioUpdateF_KeyPress);
            this.KeyUp += new KeyEventHandler(this.BioUpdateF_KeyUp);
            this.tableLayoutPanelGrande.ResumeLayout(false);
            this.tableLayoutPanelMed.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            ((ISupportInitialize)this.incubatorsGridView).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.tableLayoutPanel3.ResumeLayout(false);
            this.flowLayoutPanel3.ResumeLayout(false);
            this.flowLayoutPanel3.PerformLayout();
            this.flowLayoutPanel4.ResumeLayout(false);
            this.flowLayoutPanel4.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            ((ISupportInitialize)this.LogoBox).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.calibLayout.ResumeLayout(false);
            this.calibLayout.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
