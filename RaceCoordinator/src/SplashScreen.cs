/*
 * Splash form that fades in, initialises the database once fully opaque, and fades out when both
 * the database and an estimated progress count are done. timer1 raises Opacity by 0.05 every 10
 * ms. On reaching 1 it starts the progress timers and calls Database.InitDb, and Success later
 * reports whether that call returned a non-null value. ProgressCB turns elapsed time into a
 * percentage of the previous run's load time. Each finish path bumps doneCount_, and the second
 * one starts the fade-out at 0.08 per tick, after which the measured database time is saved and
 * the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace RaceCoordinator
{
    /// <summary>
    /// Summary description for SplashScreen.
    /// </summary>
    public class SplashScreen : System.Windows.Forms.Form
    {
        /// <summary>
        /// Interval in ms for both the fade timer and the progress timer.
        /// </summary>
        private const int TIMER_INTERVAL = 10;
        private double m_dblOpacityIncrement = .05;
        private double m_dblOpacityDecrement = .08;
        private Timer timer1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.ComponentModel.IContainer components;

        private Timer progressTimer_;
        private RaceTimer dbTimer_;
        private RaceTimer curTimer_;
        private double dbTime_;
        private double totalTime_;
        private double loadTime_;
        private int loadPCT_;
        /// <summary>
        /// Counts finished jobs, database init and progress reaching 100%; the fade-out starts when
        /// it reaches 2.
        /// </summary>
        private int doneCount_;
        private System.Windows.Forms.Label Status1;
        private System.Windows.Forms.Label Status2;
        private bool dbSuccess_;

        public SplashScreen()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Setup the product version
            label1.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // Setup the fading background
            Opacity = 0;
            timer1.Interval = TIMER_INTERVAL;
            doneCount_ = 0;
            
            // Setup progress status
            try
            {
                // Load time saved by the previous run, used as the 100% mark; any failure reading
                // the setting falls back to 5.
                loadTime_ = LastRaceSetup.Default.LastLoadTime;
            }
            catch
            {
                loadTime_ = 5;
            }
            loadPCT_ = 0;
            totalTime_ = 0;

            curTimer_ = new RaceTimer();
            dbTimer_ = new RaceTimer();
            progressTimer_ = new Timer(components);
            progressTimer_.Interval = TIMER_INTERVAL;
            progressTimer_.Tick += new EventHandler(ProgressCB);

            // Start
            timer1.Start();
        }

        public bool Success
        {
            get
            {
                return dbSuccess_;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SplashScreen));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.Status1 = new System.Windows.Forms.Label();
            this.Status2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label1.ImageAlign = System.Drawing.ContentAlignment.BottomRight;
            this.label1.Location = new System.Drawing.Point(655, 529);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(101, 26);
            this.label1.TabIndex = 3;
            this.label1.Text = "v10.0.0.0";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label2.Location = new System.Drawing.Point(24, 560);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(204, 26);
            this.label2.TabIndex = 5;
            this.label2.Text = "Articulating Splines:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label3.Location = new System.Drawing.Point(24, 529);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(204, 26);
            this.label3.TabIndex = 6;
            this.label3.Text = "Updating Database:";
            // 
            // Status1
            // 
            this.Status1.AutoSize = true;
            this.Status1.BackColor = System.Drawing.Color.Transparent;
            this.Status1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(123)))), ((int)(((byte)(32)))));
            this.Status1.Location = new System.Drawing.Point(240, 560);
            this.Status1.Name = "Status1";
            this.Status1.Size = new System.Drawing.Size(110, 26);
            this.Status1.TabIndex = 7;
            this.Status1.Text = "Working...";
            // 
            // Status2
            // 
            this.Status2.AutoSize = true;
            this.Status2.BackColor = System.Drawing.Color.Transparent;
            this.Status2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(123)))), ((int)(((byte)(32)))));
            this.Status2.Location = new System.Drawing.Point(240, 529);
            this.Status2.Name = "Status2";
            this.Status2.Size = new System.Drawing.Size(110, 26);
            this.Status2.TabIndex = 8;
            this.Status2.Text = "Working...";
            // 
            // SplashScreen
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(10, 24);
            this.BackColor = System.Drawing.Color.LightGray;
            this.BackgroundImage = ((System.Drawing.Image)(RaceCoordinator.Properties.Resources.SRMSBackgroundImage));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.Status2);
            this.Controls.Add(this.Status1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SplashScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Meldetro Race Management System";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        delegate void SetStatusCallback(int status, string text);
        /// <summary>
        /// Status 0 updates Status1 (the progress percentage) and any other value updates Status2
        /// (the database result). Called off the UI thread, it re-invokes itself there.
        /// </summary>
        private void SetStatus(int status, string text)
        {
            if (Status1.InvokeRequired)
            {
                SetStatusCallback d = new SetStatusCallback(SetStatus);
                this.Invoke(d, new object[] { status, text });
            }
            else
            {
                if (status == 0)
                {
                    Status1.Text = text;
                    Status1.ForeColor = Color.FromArgb(255, 140, 197, 64);
                }
                else
                {
                    Status2.Text = text;
                    Status2.ForeColor = Color.FromArgb(255, 140, 197, 64);
                }
            }
        }
        
        private void timer1_Tick(object sender, System.EventArgs e)
        {
            if (m_dblOpacityIncrement > 0)
            {
                Opacity += m_dblOpacityIncrement;
                if (Opacity >= 1)
                {
                    curTimer_.Start();
                    dbTimer_.Start();
                    progressTimer_.Start();

                    m_dblOpacityIncrement = 0;
                    Opacity = 1;

                    string dbFolder = App.GetDataFolder();
                    dbSuccess_ = (Database.InitDb(dbFolder) != null);

                    SetStatus(1, "Done");
                    dbTime_ = dbTimer_.Time;
                    // The saved time is never below 2, which keeps the next run's estimate well
                    // away from zero.
                    if (dbTime_ < 2)
                        dbTime_ = 2;
                    if (++doneCount_ == 2)
                        m_dblOpacityIncrement = -m_dblOpacityDecrement;
                }
            }
            else if (m_dblOpacityIncrement < 0)
            {
                Opacity += m_dblOpacityIncrement;
                if (Opacity <= 0)
                {
                    LastRaceSetup.Default.LastLoadTime = dbTime_;
                    LastRaceSetup.Default.Save();

                    m_dblOpacityIncrement = 0;
                    progressTimer_.Stop();
                    Close();
                }
            }
        }
        
        private void ProgressCB(object sender, EventArgs e)
        {
            // Example: with loadTime_ 5 and totalTime_ 2.5, pct is 0.5 and loadPCT_ is 50; the +
            // .5 rounds to the nearest percent. Once loadPCT_ reaches 100, later ticks only add to
            // totalTime_.
            totalTime_ += curTimer_.Time;
            if (loadPCT_ < 100)
            {
                double pct = (totalTime_ / loadTime_);
                loadPCT_ = (int)((pct * 100) + .5);
                if (loadPCT_ >= 100)
                {
                    loadPCT_ = 100;
                    SetStatus(0, "Done");
                    if (++doneCount_ == 2)
                        m_dblOpacityIncrement = -m_dblOpacityDecrement;
                }
                else
                {
                    SetStatus(0, loadPCT_ + "%");
                }
            }
        }
    }
}
