/*
 * Provides a Windows form that either edits the signing settings or signs a PDF file or folder
 * given on the command line, using a certificate from the current user's personal store. The
 * constructor only keeps the arguments. Main_Shown then loads a Configuration, checks the licence
 * through KeyValidator, loads the certificate at conf.certID and fills the controls from the
 * settings. With no arguments, Configurator enables editing and lists the certificates, and
 * closing the form saves the settings. With an argument, ProcessFile builds a PDFSigner from the
 * settings, signs, and closes without saving. The fields conf, XCertificate, processingFile and
 * validLicence are set during start-up and read by every later handler.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;

namespace PDF_Signer_Icon
{
    public class Main : Form
    {
        /// <summary>
        /// Settings object created in Main_Shown. LoadCertificate, SetupForm, ProcessFile and the
        /// close handler all read or write it after that point.
        /// </summary>
        Configuration conf;
        /// <summary>
        /// Current signing certificate. LoadCertificate replaces it with the store entry at
        /// conf.certID, and SetupForm and ProcessFile read it.
        /// </summary>
        X509Certificate2 XCertificate;
        /// <summary>
        /// True when an argument was passed. Main_FormClosing uses it to decide whether the
        /// settings are written to disk.
        /// </summary>
        bool processingFile;
        /// <summary>
        /// Result of the licence check in Main_Shown. ProcessFile refuses to sign when it is false,
        /// and nothing else in this form reassigns it.
        /// </summary>
        bool validLicence;
        /// <summary>
        /// Command-line arguments held by the constructor until Main_Shown chooses the mode.
        /// </summary>
        string[] arguments;

        #region - Form elements - Visuals
        private System.ComponentModel.IContainer components;
        private ProgressBar progressBarMain;
        private Label lblStatus;
        private TextBox tbStatus;
        private Label label2;
        private ComboBox listCertificates;
        private Label label3;
        private TextBox tbReason;
        private Label label4;
        private TextBox tbContact;
        private Label label5;
        private TextBox tbLocation;
        private Label labelVersion;
        private Label labelAuthorisation;
        private CheckBox chkBackup;
        private CheckBox chkVisibleSign;
        private Label label6;
        private Button btnKeyUpdate;
        private Label label7;
        private Label lblPlatnost;
        private Label label8;
        private Label lblDruh;
        private GroupBox groupBox1;
        private RadioButton rbPageLast;
        private RadioButton rbPageFirst;
        private GroupBox groupBox2;
        private TextBox tbPosY;
        private TextBox tbPosX;
        private RadioButton rbCustomPosition;
        private RadioButton rbDownRight;
        private RadioButton rbDownLeft;
        private RadioButton rbUpRight;
        private RadioButton rbUpLeft;
        private CheckBox chkSignBackground;

        #endregion

        #region - Form Elements - Destructor
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region - Form Elements - Form Initialisation
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.progressBarMain = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.tbStatus = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.listCertificates = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbReason = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbContact = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tbLocation = new System.Windows.Forms.TextBox();
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelAuthorisation = new System.Windows.Forms.Label();
            this.chkBackup = new System.Windows.Forms.CheckBox();
            this.chkVisibleSign = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.btnKeyUpdate = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.lblPlatnost = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.lblDruh = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.rbPageLast = new System.Windows.Forms.RadioButton();
            this.rbPageFirst = new System.Windows.Forms.RadioButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.tbPosY = new System.Windows.Forms.TextBox();
            this.tbPosX = new System.Windows.Forms.TextBox();
            this.rbCustomPosition = new System.Windows.Forms.RadioButton();
            this.rbDownRight = new System.Windows.Forms.RadioButton();
            this.rbDownLeft = new System.Windows.Forms.RadioButton();
            this.rbUpRight = new System.Windows.Forms.RadioButton();
            this.rbUpLeft = new System.Windows.Forms.RadioButton();
            this.chkSignBackground = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressBarMain
            // 
            this.progressBarMain.Location = new System.Drawing.Point(13, 14);
            this.progressBarMain.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.progressBarMain.Name = "progressBarMain";
            this.progressBarMain.Size = new System.Drawing.Size(659, 39);
            this.progressBarMain.TabIndex = 0;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(13, 60);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(61, 17);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Licence:";
            // 
            // tbStatus
            // 
            this.tbStatus.Enabled = false;
            this.tbStatus.Location = new System.Drawing.Point(93, 60);
            this.tbStatus.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tbStatus.Name = "tbStatus";
            this.tbStatus.Size = new System.Drawing.Size(577, 22);
            this.tbStatus.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 91);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(67, 17);
            this.label2.TabIndex = 3;
            this.label2.Text = "Certifikát:";
            // 
            // listCertificates
            // 
            this.listCertificates.Enabled = false;
            this.listCertificates.FormattingEnabled = true;
            this.listCertificates.Location = new System.Drawing.Point(93, 89);
            this.listCertificates.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.listCertificates.Name = "listCertificates";
            this.listCertificates.Size = new System.Drawing.Size(577, 24);
            this.listCertificates.TabIndex = 4;
            this.listCertificates.SelectedIndexChanged += new System.EventHandler(this.listCertificates_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 185);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 17);
            this.label3.TabIndex = 5;
            this.label3.Text = "Důvod:";
            // 
            // tbReason
            // 
            this.tbReason.Enabled = false;
            this.tbReason.Location = new System.Drawing.Point(93, 181);
            this.tbReason.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tbReason.Name = "tbReason";
            this.tbReason.Size = new System.Drawing.Size(577, 22);
            this.tbReason.TabIndex = 6;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 451);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(60, 17);
            this.label4.TabIndex = 7;
            this.label4.Text = "Contact:";
            this.label4.Visible = false;
            // 
            // tbContact
            // 
            this.tbContact.Enabled = false;
            this.tbContact.Location = new System.Drawing.Point(120, 448);
            this.tbContact.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tbContact.Name = "tbContact";
            this.tbContact.Size = new System.Drawing.Size(81, 22);
            this.tbContact.TabIndex = 8;
            this.tbContact.Visible = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(13, 214);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(66, 17);
            this.label5.TabIndex = 9;
            this.label5.Text = "Umístění:";
            // 
            // tbLocation
            // 
            this.tbLocation.Enabled = false;
            this.tbLocation.Location = new System.Drawing.Point(93, 214);
            this.tbLocation.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.tbLocation.Name = "tbLocation";
            this.tbLocation.Size = new System.Drawing.Size(577, 22);
            this.tbLocation.TabIndex = 10;
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new System.Drawing.Point(544, 363);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(60, 17);
            this.labelVersion.TabIndex = 11;
            this.labelVersion.Text = "Version:";
            // 
            // labelAuthorisation
            // 
            this.labelAuthorisation.AutoSize = true;
            this.labelAuthorisation.Location = new System.Drawing.Point(219, 453);
            this.labelAuthorisation.Name = "labelAuthorisation";
            this.labelAuthorisation.Size = new System.Drawing.Size(95, 17);
            this.labelAuthorisation.TabIndex = 13;
            this.labelAuthorisation.Text = "Authorisation:";
            this.labelAuthorisation.Visible = false;
            // 
            // chkBackup
            // 
            this.chkBackup.AutoSize = true;
            this.chkBackup.Checked = true;
            this.chkBackup.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkBackup.Location = new System.Drawing.Point(354, 295);
            this.chkBackup.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chkBackup.Name = "chkBackup";
            this.chkBackup.Size = new System.Drawing.Size(123, 21);
            this.chkBackup.TabIndex = 14;
            this.chkBackup.Text = "Vytvořit zálohu";
            this.chkBackup.UseVisualStyleBackColor = true;
            // 
            // chkVisibleSign
            // 
            this.chkVisibleSign.AutoSize = true;
            this.chkVisibleSign.Location = new System.Drawing.Point(492, 294);
            this.chkVisibleSign.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chkVisibleSign.Name = "chkVisibleSign";
            this.chkVisibleSign.Size = new System.Drawing.Size(129, 21);
            this.chkVisibleSign.TabIndex = 15;
            this.chkVisibleSign.Text = "Viditelný podpis";
            this.chkVisibleSign.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(22, 420);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(34, 17);
            this.label6.TabIndex = 16;
            this.label6.Text = "Klíč:";
            // 
            // btnKeyUpdate
            // 
            this.btnKeyUpdate.Location = new System.Drawing.Point(16, 355);
            this.btnKeyUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnKeyUpdate.Name = "btnKeyUpdate";
            this.btnKeyUpdate.Size = new System.Drawing.Size(145, 25);
            this.btnKeyUpdate.TabIndex = 18;
            this.btnKeyUpdate.Text = "Vložit registrační klíč";
            this.btnKeyUpdate.UseVisualStyleBackColor = true;
            this.btnKeyUpdate.Click += new System.EventHandler(this.btnKeyUpdate_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(13, 123);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(63, 17);
            this.label7.TabIndex = 19;
            this.label7.Text = "Platnost:";
            // 
            // lblPlatnost
            // 
            this.lblPlatnost.AutoSize = true;
            this.lblPlatnost.Location = new System.Drawing.Point(93, 123);
            this.lblPlatnost.Name = "lblPlatnost";
            this.lblPlatnost.Size = new System.Drawing.Size(66, 17);
            this.lblPlatnost.TabIndex = 20;
            this.lblPlatnost.Text = "neznámá";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(13, 153);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(43, 17);
            this.label8.TabIndex = 21;
            this.label8.Text = "Druh:";
            // 
            // lblDruh
            // 
            this.lblDruh.AutoSize = true;
            this.lblDruh.Location = new System.Drawing.Point(93, 153);
            this.lblDruh.Name = "lblDruh";
            this.lblDruh.Size = new System.Drawing.Size(65, 17);
            this.lblDruh.TabIndex = 22;
            this.lblDruh.Text = "neznámý";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.rbPageLast);
            this.groupBox1.Controls.Add(this.rbPageFirst);
            this.groupBox1.Location = new System.Drawing.Point(347, 242);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox1.Size = new System.Drawing.Size(325, 49);
            this.groupBox1.TabIndex = 23;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Umístění podpisu";
            // 
            // rbPageLast
            // 
            this.rbPageLast.AutoSize = true;
            this.rbPageLast.Location = new System.Drawing.Point(144, 22);
            this.rbPageLast.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbPageLast.Name = "rbPageLast";
            this.rbPageLast.Size = new System.Drawing.Size(127, 21);
            this.rbPageLast.TabIndex = 1;
            this.rbPageLast.Text = "Poslední strana";
            this.rbPageLast.UseVisualStyleBackColor = true;
            // 
            // rbPageFirst
            // 
            this.rbPageFirst.AutoSize = true;
            this.rbPageFirst.Checked = true;
            this.rbPageFirst.Location = new System.Drawing.Point(7, 22);
            this.rbPageFirst.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbPageFirst.Name = "rbPageFirst";
            this.rbPageFirst.Size = new System.Drawing.Size(105, 21);
            this.rbPageFirst.TabIndex = 0;
            this.rbPageFirst.TabStop = true;
            this.rbPageFirst.Text = "První strana";
            this.rbPageFirst.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.tbPosY);
            this.groupBox2.Controls.Add(this.tbPosX);
            this.groupBox2.Controls.Add(this.rbCustomPosition);
            this.groupBox2.Controls.Add(this.rbDownRight);
            this.groupBox2.Controls.Add(this.rbDownLeft);
            this.groupBox2.Controls.Add(this.rbUpRight);
            this.groupBox2.Controls.Add(this.rbUpLeft);
            this.groupBox2.Location = new System.Drawing.Point(16, 242);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox2.Size = new System.Drawing.Size(325, 105);
            this.groupBox2.TabIndex = 24;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Pozice podpisu";
            // 
            // tbPosY
            // 
            this.tbPosY.Location = new System.Drawing.Point(148, 70);
            this.tbPosY.Name = "tbPosY";
            this.tbPosY.Size = new System.Drawing.Size(54, 22);
            this.tbPosY.TabIndex = 25;
            this.tbPosY.Text = "0";
            // 
            // tbPosX
            // 
            this.tbPosX.Location = new System.Drawing.Point(88, 70);
            this.tbPosX.Name = "tbPosX";
            this.tbPosX.Size = new System.Drawing.Size(54, 22);
            this.tbPosX.TabIndex = 5;
            this.tbPosX.Text = "0";
            // 
            // rbCustomPosition
            // 
            this.rbCustomPosition.AutoSize = true;
            this.rbCustomPosition.Location = new System.Drawing.Point(6, 72);
            this.rbCustomPosition.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbCustomPosition.Name = "rbCustomPosition";
            this.rbCustomPosition.Size = new System.Drawing.Size(75, 21);
            this.rbCustomPosition.TabIndex = 4;
            this.rbCustomPosition.Text = "Vlastní:";
            this.rbCustomPosition.UseVisualStyleBackColor = true;
            // 
            // rbDownRight
            // 
            this.rbDownRight.AutoSize = true;
            this.rbDownRight.Location = new System.Drawing.Point(148, 47);
            this.rbDownRight.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbDownRight.Name = "rbDownRight";
            this.rbDownRight.Size = new System.Drawing.Size(105, 21);
            this.rbDownRight.TabIndex = 3;
            this.rbDownRight.Text = "Vpravo dole";
            this.rbDownRight.UseVisualStyleBackColor = true;
            // 
            // rbDownLeft
            // 
            this.rbDownLeft.AutoSize = true;
            this.rbDownLeft.Location = new System.Drawing.Point(6, 47);
            this.rbDownLeft.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbDownLeft.Name = "rbDownLeft";
            this.rbDownLeft.Size = new System.Drawing.Size(95, 21);
            this.rbDownLeft.TabIndex = 2;
            this.rbDownLeft.Text = "Vlevo dole";
            this.rbDownLeft.UseVisualStyleBackColor = true;
            // 
            // rbUpRight
            // 
            this.rbUpRight.AutoSize = true;
            this.rbUpRight.Location = new System.Drawing.Point(148, 22);
            this.rbUpRight.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbUpRight.Name = "rbUpRight";
            this.rbUpRight.Size = new System.Drawing.Size(123, 21);
            this.rbUpRight.TabIndex = 1;
            this.rbUpRight.Text = "Vpravo nahoře";
            this.rbUpRight.UseVisualStyleBackColor = true;
            // 
            // rbUpLeft
            // 
            this.rbUpLeft.AutoSize = true;
            this.rbUpLeft.Checked = true;
            this.rbUpLeft.Location = new System.Drawing.Point(7, 22);
            this.rbUpLeft.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.rbUpLeft.Name = "rbUpLeft";
            this.rbUpLeft.Size = new System.Drawing.Size(113, 21);
            this.rbUpLeft.TabIndex = 0;
            this.rbUpLeft.TabStop = true;
            this.rbUpLeft.Text = "Vlevo nahoře";
            this.rbUpLeft.UseVisualStyleBackColor = true;
            // 
            // chkSignBackground
            // 
            this.chkSignBackground.AutoSize = true;
            this.chkSignBackground.Location = new System.Drawing.Point(354, 326);
            this.chkSignBackground.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chkSignBackground.Name = "chkSignBackground";
            this.chkSignBackground.Size = new System.Drawing.Size(127, 21);
            this.chkSignBackground.TabIndex = 25;
            this.chkSignBackground.Text = "Pozadí podpisu";
            this.chkSignBackground.UseVisualStyleBackColor = true;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 389);
            this.Controls.Add(this.chkSignBackground);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblDruh);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.lblPlatnost);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.btnKeyUpdate);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.chkVisibleSign);
            this.Controls.Add(this.chkBackup);
            this.Controls.Add(this.labelAuthorisation);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.tbLocation);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.tbContact);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.tbReason);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.listCertificates);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbStatus);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBarMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MaximizeBox = false;
            this.Name = "Main";
            this.Text = "PDF Signer   © RENBERA, s.r.o.";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Shown += new System.EventHandler(this.Main_Shown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region - Form Structures - Initialisers

        /// <summary>
        /// Builds the controls and stores args. All loading work waits for the Shown event.
        /// </summary>
        public Main(string[] args)
        {
            InitializeComponent();
            arguments = args;
        }

        /// <summary>
        /// Runs on Shown rather than in the constructor, so the window is already visible behind
        /// any message box raised while loading. The order matters: conf must exist before
        /// LoadCertificate reads certID, and SetupForm needs the certificate that LoadCertificate
        /// sets.
        /// </summary>
        private void Main_Shown(object sender, EventArgs e)
        {
            Errorlog.Log("Spuštění aplikace.");
            //Load settings
            conf = new Configuration();

            //Verify licence
            validLicence = KeyValidator.ValidateKey(tbStatus);

            // Without a certificate, neither mode starts and the controls keep the designer's
            // defaults. The form stays open.
            if (!LoadCertificate())
            {
                return;
            }

            SetupForm();

            // With no arguments the form opens as a settings editor. Otherwise only the first
            // argument is used, as a PDF file or a folder, and the rest are ignored.
            if (arguments.Count() == 0)
            {
                //Go to configuration mode
                processingFile = false;
                Configurator();
                return;
            }
            else
            {
                //Sign PDF immediately
                processingFile = true;
                ProcessFile(arguments);
            }
        }

        #endregion

        //Certificate selection handling
        private bool LoadCertificate()
        {
            // The certificate is picked by its position in the personal store's enumeration.
            // Configurator fills the list in that same order, so the list index and certID stay
            // aligned.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // The finally closes the store on every path, including the return from the catch.
            try
            {
                // Cleared first, so an exception below leaves no certificate from an earlier call.
                // SetupForm then reports that no certificate was loaded.
                XCertificate = null;
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = store.Certificates;

                // This warning only informs the user and does not return. The catch below still
                // shows its own message for the same empty store.
                if (collection.Count == 0)
                {
                    MessageBox.Show("V osobním úložišti uživatele nebyl nalezen žádný certifikát. Prosím nainstalujte vhodný certifikát do osobního úložiště certifikátů operačního systému Windows.");
                    Errorlog.Log("V osobním úložišti uživatele nebyl nalezen žádný certifikát.");
                }

                // A stored index past the end falls back to the first certificate. For example,
                // certID 3 with two certificates becomes 0. With an empty store, the indexing
                // below throws and the catch returns false.
                if (collection.Count <= conf.certID)
                {
                    conf.certID = 0;
                    Errorlog.Log("Vynulování čísla předvoleného certifikátu");
                }

                XCertificate = new X509Certificate2();
                XCertificate = collection[conf.certID];

                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show("Problém s nahrátím certifikátu: " + exc.Message, "PDF Signer Icon", MessageBoxButtons.OK);
                Errorlog.Log("Problém s nahrátím certifikátu: " + exc.Message);
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Copies conf into the controls, then grades the current certificate: expiry text and
        /// colour in lblPlatnost, and signing suitability in lblDruh. It runs at start-up and again
        /// after every certificate selection, so each run overwrites the labels and colours.
        /// </summary>
        private void SetupForm()
        {
            tbReason.Text = conf.reason;
            tbContact.Text = conf.contact;
            tbLocation.Text = conf.location;
            chkBackup.Checked = conf.createbackup;
            chkVisibleSign.Checked = conf.visiblesign;

            // Both page buttons are set in each branch, so the group always shows exactly one
            // choice.
            if (conf.signfirstpage)
            {
                rbPageFirst.Checked = true;
                rbPageLast.Checked = false;
            }
            else
            {
                rbPageFirst.Checked = false;
                rbPageLast.Checked = true;
            }

            // The codes 0 to 4 are the same ones that Main_FormClosing writes and ProcessFile
            // turns into coordinates. An unknown code shows as top left.
            switch (conf.signposition)
            {
                case 0:
                    rbUpLeft.Checked = true;
                    break;
                case 1:
                    rbUpRight.Checked = true;
                    break;
                case 2:
                    rbDownLeft.Checked = true;
                    break;
                case 3:
                    rbDownRight.Checked = true;
                    break;
                case 4:
                    rbCustomPosition.Checked = true;
                    break;
                default:
                    rbUpLeft.Checked = true;
                    break;
            }

            // The custom coordinates are filled in whatever position code is saved. Switching to
            // the custom option later therefore starts from the stored numbers.
            tbPosX.Text = conf.signposX.ToString();
            tbPosY.Text = conf.signposY.ToString();

            chkSignBackground.Checked = conf.signBackground;

            labelVersion.Text = "Verze: " + conf.version;
            labelAuthorisation.Text = "Autorizace: " + conf.authorisation;

            //Check if certificate can be used for signing
            if (XCertificate == null)
            {
                MessageBox.Show("Nepodařilo se načíst certifikát.", "PDF Signer Icon", MessageBoxButtons.OK);
                Errorlog.Log("Nepodařilo se načíst certifikát.");
                return;
            }

            lblPlatnost.Text = XCertificate.GetExpirationDateString();

            // GetExpirationDateString formats in local time with the current culture, and Parse
            // reads it back with that same culture.
            DateTime dftm = DateTime.Parse(XCertificate.GetExpirationDateString());

            // A certificate whose expiry time is now or earlier counts as expired. It gets red
            // text and a message box.
            if (dftm <= DateTime.Now)
            {
                lblPlatnost.ForeColor = System.Drawing.Color.Red;
                MessageBox.Show("Platnost vybraného podpisového certifikátu vypršela.", "PDF Signer Icon", MessageBoxButtons.OK);
                Errorlog.Log("Platnost vybraného podpisového certifikátu vypršela.");
            }
            else
            {

                // Days truncates, so 31 days and 23 hours counts as 31 and shows blue.
                TimeSpan dift = dftm - DateTime.Now;

                lblPlatnost.Text = lblPlatnost.Text + " (vyprší za " + dift.Days + " dní)";
                // For example, 10 whole days left shows blue and 40 days shows green.
                if (dift.Days < 32) lblPlatnost.ForeColor = System.Drawing.Color.Blue; else
                    lblPlatnost.ForeColor = System.Drawing.Color.Green;
            }

            //Certificate Key usage check
            bool bKeyUsageFound = false;
            foreach (X509Extension extension in XCertificate.Extensions)
            {
                if (extension.Oid.Value == "2.5.29.15")
                {
                    // The cast works because the framework returns this extension as the typed
                    // X509KeyUsageExtension class.
                    X509KeyUsageExtension ext = (X509KeyUsageExtension)extension;
                    // Masking keeps only the digital signature bit, so other usages present, such
                    // as key encipherment, neither add nor remove anything.
                    bKeyUsageFound = ((ext.KeyUsages & X509KeyUsageFlags.DigitalSignature)
                                                  == X509KeyUsageFlags.DigitalSignature);
                }
            }

            // The issuer is compared as its formatted distinguished name string. Any one match
            // below marks the certificate as coming from a known qualified issuer.
            string issuer = XCertificate.Issuer;
            bool aknown = false;

            if (issuer == "CN=PostSignum Qualified CA, O=\"Česká pošta, s.p. [IČ 47114983]\", C=CZ")
                aknown = true;

            if (issuer == "cn=PostSignum Qualified CA 2, o=Česká pošta, s.p. [IČ 47114983], C=CZ")
                aknown = true;

            // This substring test accepts any issuer whose name contains this CA name, including
            // both exact forms above.
            if (issuer.Contains("PostSignum Qualified CA"))
                aknown = true;

            // This issuer must match the whole string exactly, including quoting and the order of
            // the parts.
            if (issuer == "OU=I.CA - Accredited Provider of Certification Services, O=\"První certifikační autorita, a.s.\", CN=\"I.CA - Qualified Certification Authority, 09/2009\", C=CZ")
                aknown = true;

            // Three outcomes follow. Signing usage with a known issuer is green, signing usage
            // alone is blue, and no signing usage is red whatever the issuer.
            if (bKeyUsageFound == true)
            {
                if (aknown == true)
                {
                    lblDruh.Text = "Určený k podpisu. Kvalifikovaný.";
                    lblDruh.ForeColor = System.Drawing.Color.Green;
                }
                else
                {
                    lblDruh.Text = "Určený k podpisu. Není kvalifikovaný.";
                    lblDruh.ForeColor = System.Drawing.Color.Blue;
                }
            }
            else
            {
                lblDruh.Text = "Není určený k podpisu.";
                lblDruh.ForeColor = System.Drawing.Color.Red;
            }
        }

        #region - gui
        /// <summary>
        /// Enables the fields that are read-only during signing, and saving happens only from this
        /// mode when the form closes.
        /// </summary>
        private void Configurator()
        {
            // Reason, contact and location can only be edited in this mode. During signing they
            // stay disabled and show the saved values.
            tbReason.Enabled = tbContact.Enabled = tbLocation.Enabled = true;
            listCertificates.Enabled = true;

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection collection = store.Certificates;

            foreach (X509Certificate2 cert in collection)
            {
                // Each entry is the subject text followed by the issuer CN. For example, subject
                // "CN=A, O=B" issued by "CN=C" appears as "A (B) - C".
                string subjectName = ProcessSubjectName(cert.SubjectName.Name) + ProcessIssuerName(cert.IssuerName.Name);
                listCertificates.Items.Add(subjectName);
            }
            store.Close();

            // Setting the index raises SelectedIndexChanged, which reloads the certificate and
            // refreshes the form.
            listCertificates.SelectedIndex = conf.certID;

            // configured is set as soon as settings mode opens, before anything is saved.
            // Main_FormClosing sets it again just before SaveConfig.
            conf.configured = true;
            // The right-click menu is registered every time settings mode opens.
            conf.addRightClickMenu();
        }

        /// <summary>
        /// Signs args[0] with the current certificate. Reason, location, contact and the page,
        /// position and background choices come from conf, while the backup choice is read from
        /// chkBackup, which SetupForm filled from conf.
        /// </summary>
        private void ProcessFile(string[] args)
        {
            // An invalid licence stops before any file is touched and offers to enter a key
            // instead.
            if (!validLicence)
            {
                MessageBox.Show("Neplatná licence.", "PDF Signer Icon", MessageBoxButtons.OK);
                Errorlog.Log("Neplatná licence.");
                KeyValidator.UpdateKey(tbStatus);
                return;
            }

            // Brings the window to the foreground before the signing work starts.
            Activate();
            lblStatus.Text = "Status:";
            // Progress moves in fixed steps: 5 after setup, 10 once the signer exists, and 100 at
            // the end.
            progressBarMain.Value = 5;
            // The combo box stays disabled in this mode, so setting its text only displays the
            // certificate subject.
            listCertificates.Text = XCertificate.SubjectName.Name;

            tbStatus.Text = "Nahrávám certifikát.";
            // Update repaints immediately. Signing runs inside the Shown handler on the UI thread,
            // so the message loop cannot repaint until this method returns.
            this.Update();

            string sInput = args[0];
            FileInfo fiInput = new FileInfo(sInput);

            // A path that is neither an existing file nor a folder is reported, and this return
            // skips Close, so the window stays open.
            if (!fiInput.Exists && !Directory.Exists(sInput))
            {
                MessageBox.Show("Soubor \"" + sInput + "\" nenalezen!");
                return;
            }

            // Coordinates are PDF user-space units from the bottom-left corner, so y 770 is near
            // the top and y 20 near the bottom. Only code 4 uses the saved custom values.
            int posx;
            int posy;
            switch (conf.signposition)
            {
                case 0:
                    {
                        posx = 20;
                        posy = 770;
                        break;
                    }
                case 1:
                    {
                        posx = 380;
                        posy = 770;
                        break;
                    }
                case 2:
                    {
                        posx = 20;
                        posy = 20;
                        break;
                    }
                case 3:
                    {
                        posx = 380;
                        posy = 20;
                        break;
                    }
                case 4:
                    {
                        posx = conf.signposX;
                        posy = conf.signposY;
                        break;
                    }
                default:
                    {
                        posx = 380;
                        posy = 770;
                        break;
                    }
            }

            // For example, code 3 passes 380 and 20, while code 4 with saved values 100 and 200
            // passes 100 and 200.
            PDFSigner pdfsigner = new PDFSigner(XCertificate, conf.reason, conf.location, conf.contact, conf.visiblesign, conf.signfirstpage, posx, posy, conf.signBackground);
            progressBarMain.Value = 10;
            this.Update();
            

            // The extension alone decides between file and folder, compared case-insensitively. A
            // path without ".pdf" must be an existing directory or it is rejected.
            string sExtension = sInput.Substring(Math.Max(sInput.Length - 4, 0));
            // For example, "Report.PDF" ends in ".PDF", lowercases to ".pdf" and is signed as a
            // single file. A path shorter than four characters is compared whole, because Math.Max
            // keeps the start index at 0.
            if (sExtension.ToLower() == ".pdf")
            {
                tbStatus.Text = "Podepisuji: " + sInput;
                this.Update();
                Errorlog.Log("Podepisuji: " + sInput + " ;certifikátem: " + XCertificate.SubjectName.Name + " ;Issuer: " + XCertificate.IssuerName.Name);

                // A false return shows the signer's ErrMessage, and execution still continues to
                // Close below.
                if (!pdfsigner.SignPDF(sInput, chkBackup.Checked))
                {
                    MessageBox.Show(pdfsigner.ErrMessage, "Error");
                }
            }
            else
            {
                DirectoryInfo diInput = new DirectoryInfo(sInput);
                // This branch sets the finished state itself but returns before Close, so the
                // window stays open with the error visible.
                if (!diInput.Exists)
                {
                    MessageBox.Show("Chybný vstup: " + sInput + ". Soubory jiné než PDF je třeba před podepsáním zkonvertovat do tohoto formátu.");
                    Errorlog.Log("Chybný vstup: " + sInput);
                    progressBarMain.Value = 100;
                    tbStatus.Text = "Hotovo.";
                    return;
                }

                // The folder routine drives the progress bar and status box itself.
                if (!pdfsigner.SignDirectory(diInput, progressBarMain, tbStatus, chkBackup.Checked))
                {
                    MessageBox.Show("Error A: " + pdfsigner.ErrMessage);
                    Errorlog.Log("Error A: " + pdfsigner.ErrMessage);
                }
            }

            progressBarMain.Value = 100;
            tbStatus.Text = "Hotovo.";
            this.Update();

            // Closing raises Main_FormClosing. Because processingFile is true here, the settings
            // are not saved after signing.
            Close();
        }

        /// <summary>
        /// Changing the selection immediately makes that certificate current and re-runs the expiry
        /// and key usage checks.
        /// </summary>
        private void listCertificates_SelectedIndexChanged(object sender, EventArgs e)
        {
            conf.certID = listCertificates.SelectedIndex;
            // The return value is ignored. SetupForm runs either way and handles a null
            // certificate itself.
            LoadCertificate();
            SetupForm();
        }

        /// <summary>
        /// Form values are always copied into conf, but they are written to disk only in settings
        /// mode.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            conf.reason = tbReason.Text;
            conf.contact = tbContact.Text;
            conf.location = tbLocation.Text;
            conf.createbackup = chkBackup.Checked;
            conf.visiblesign = chkVisibleSign.Checked;

            if (rbPageFirst.Checked) conf.signfirstpage = true;
            else conf.signfirstpage = false;

            // Only one radio button in the group is checked, so exactly one of these assignments
            // takes effect.
            if (rbUpLeft.Checked) conf.signposition = 0;
            if (rbUpRight.Checked) conf.signposition = 1;
            if (rbDownLeft.Checked) conf.signposition = 2;
            if (rbDownRight.Checked) conf.signposition = 3;
            if (rbCustomPosition.Checked) conf.signposition = 4;

            int posX, posY;
            // Text that does not parse as an integer leaves the previous coordinate unchanged.
            if (Int32.TryParse(tbPosX.Text, out posX)) conf.signposX = posX;
            if (Int32.TryParse(tbPosY.Text, out posY)) conf.signposY = posY;

            conf.signBackground = chkSignBackground.Checked;

            // If start-up stopped at a failed certificate load, processingFile still has its
            // default false. Closing then saves whatever the controls show.
            if (!processingFile)
            {
                conf.configured = true;
                conf.SaveConfig();
            }
        }
        #endregion

        #region Button handling

        /// <summary>
        /// validLicence is only assigned in Main_Shown, so a key entered here does not change it
        /// during the current run.
        /// </summary>
        private void btnKeyUpdate_Click(object sender, EventArgs e)
        {
            KeyValidator.UpdateKey(tbStatus);
        }
        #endregion

        /// <summary>
        /// Builds the first part of a list entry from the subject, such as "CN=A, O=B" becoming "A
        /// (B) - ". A missing part stays empty.
        /// </summary>
        private string ProcessSubjectName(string SubjectName)
        {
            string cn = "", o = "";

            List<string> sn = SubjectName.Split(',').ToList();
            foreach (string item in sn)
            {
                string aux = item.Trim(' ');
                // Both tests run on every part. If a name has several CN or O parts, the last one
                // of each wins.
                if (aux.Substring(0, 3) == "CN=") cn = aux.Substring(3);
                if (aux.Substring(0, 2) == "O=") o = aux.Substring(2);
            }
            // With neither part found, the result is " () - ".
            return cn + " (" + o + ") - ";
        }

        /// <summary>
        /// Returns only the issuer's CN, which is appended after the subject part.
        /// </summary>
        private string ProcessIssuerName(string IssuerName)
        {
            string cn = "";
            List<string> sn = IssuerName.Split(',').ToList();
            foreach (string item in sn)
            {
                string aux = item.Trim(' ');
                // As with the subject, the last CN part wins. An issuer without a CN yields an
                // empty string, so the list entry then ends with " - ".
                if (aux.Substring(0, 3) == "CN=") cn = aux.Substring(3);
            }
            return cn;
        }
    }
}
