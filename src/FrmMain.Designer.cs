namespace WinLogAudit
{
    partial class FrmMain
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the header, the first eight grids and the status strip. The tab sidebar, the
        /// other grids and the debug log are built in code by CreateVerticalTabInterface and
        /// CreateDebugPanel; ApplyHeaderLayout positions the header controls.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelHeader = new System.Windows.Forms.Panel();
            this.lblAppTitle = new System.Windows.Forms.Label();
            this.lblFrom = new System.Windows.Forms.Label();
            this.dtpFrom = new System.Windows.Forms.DateTimePicker();
            this.lblTo = new System.Windows.Forms.Label();
            this.dtpTo = new System.Windows.Forms.DateTimePicker();
            this.btnQuery = new System.Windows.Forms.Button();
            this.btnExport = new System.Windows.Forms.Button();
            this.lblFilterCaption = new System.Windows.Forms.Label();
            this.lblMaxResults = new System.Windows.Forms.Label();
            this.numMaxResults = new System.Windows.Forms.NumericUpDown();
            this.txtFilter = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.dgvRDP = new System.Windows.Forms.DataGridView();
            this.dgvNetwork = new System.Windows.Forms.DataGridView();
            this.dgvShares = new System.Windows.Forms.DataGridView();
            this.dgvLocal = new System.Windows.Forms.DataGridView();
            this.dgvAnyDesk = new System.Windows.Forms.DataGridView();
            this.dgvTeamViewer = new System.Windows.Forms.DataGridView();
            this.dgvSupremo = new System.Windows.Forms.DataGridView();
            this.dgvMeshCentral = new System.Windows.Forms.DataGridView();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.lblStatusVersion = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblStatusSeparator = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusMessage = new System.Windows.Forms.ToolStripStatusLabel();
            this.linkStatusWebsite = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLinkedin = new System.Windows.Forms.ToolStripStatusLabel();
            this.panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxResults)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvRDP)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvNetwork)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvShares)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvLocal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvAnyDesk)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTeamViewer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvSupremo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvMeshCentral)).BeginInit();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // panelHeader
            //
            this.panelHeader.Controls.Add(this.lblAppTitle);
            this.panelHeader.Controls.Add(this.lblFrom);
            this.panelHeader.Controls.Add(this.dtpFrom);
            this.panelHeader.Controls.Add(this.lblTo);
            this.panelHeader.Controls.Add(this.dtpTo);
            this.panelHeader.Controls.Add(this.btnQuery);
            this.panelHeader.Controls.Add(this.btnExport);
            this.panelHeader.Controls.Add(this.lblFilterCaption);
            this.panelHeader.Controls.Add(this.lblMaxResults);
            this.panelHeader.Controls.Add(this.numMaxResults);
            this.panelHeader.Controls.Add(this.txtFilter);
            this.panelHeader.Controls.Add(this.lblStatus);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1400, 80);
            this.panelHeader.TabIndex = 0;
            //
            // lblAppTitle
            //
            this.lblAppTitle.AutoSize = true;
            this.lblAppTitle.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblAppTitle.Location = new System.Drawing.Point(15, 15);
            this.lblAppTitle.Name = "lblAppTitle";
            this.lblAppTitle.Text = "WinLogAudit";
            //
            // lblFrom
            //
            this.lblFrom.AutoSize = true;
            this.lblFrom.Location = new System.Drawing.Point(170, 18);
            this.lblFrom.Name = "lblFrom";
            this.lblFrom.Text = "From:";
            //
            // dtpFrom
            //
            this.dtpFrom.CustomFormat = "yyyy-MM-dd HH:mm";
            this.dtpFrom.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpFrom.Location = new System.Drawing.Point(215, 14);
            this.dtpFrom.Name = "dtpFrom";
            this.dtpFrom.Size = new System.Drawing.Size(155, 23);
            this.dtpFrom.TabIndex = 1;
            //
            // lblTo
            //
            this.lblTo.AutoSize = true;
            this.lblTo.Location = new System.Drawing.Point(382, 18);
            this.lblTo.Name = "lblTo";
            this.lblTo.Text = "To:";
            //
            // dtpTo
            //
            this.dtpTo.CustomFormat = "yyyy-MM-dd HH:mm";
            this.dtpTo.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpTo.Location = new System.Drawing.Point(410, 14);
            this.dtpTo.Name = "dtpTo";
            this.dtpTo.Size = new System.Drawing.Size(155, 23);
            this.dtpTo.TabIndex = 2;
            //
            // btnQuery
            //
            this.btnQuery.Location = new System.Drawing.Point(581, 13);
            this.btnQuery.Name = "btnQuery";
            this.btnQuery.Size = new System.Drawing.Size(100, 32);
            this.btnQuery.TabIndex = 3;
            this.btnQuery.Text = "Query";
            this.btnQuery.UseVisualStyleBackColor = false;
            this.btnQuery.Click += new System.EventHandler(this.btnQuery_Click);
            //
            // btnExport
            //
            this.btnExport.Location = new System.Drawing.Point(689, 13);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(110, 32);
            this.btnExport.TabIndex = 4;
            this.btnExport.Text = "Export";
            this.btnExport.UseVisualStyleBackColor = false;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            //
            // lblFilterCaption
            //
            this.lblFilterCaption.AutoSize = true;
            this.lblFilterCaption.Location = new System.Drawing.Point(1040, 18);
            this.lblFilterCaption.Name = "lblFilterCaption";
            this.lblFilterCaption.Text = "Filter:";
            //
            // lblMaxResults
            //
            this.lblMaxResults.AutoSize = true;
            this.lblMaxResults.Location = new System.Drawing.Point(920, 18);
            this.lblMaxResults.Name = "lblMaxResults";
            this.lblMaxResults.Text = "Max/tab:";
            //
            // numMaxResults
            //
            this.numMaxResults.Increment = new decimal(new int[] { 100, 0, 0, 0 });
            this.numMaxResults.Location = new System.Drawing.Point(980, 15);
            this.numMaxResults.Maximum = new decimal(new int[] { 1000000, 0, 0, 0 });
            this.numMaxResults.Name = "numMaxResults";
            this.numMaxResults.Size = new System.Drawing.Size(90, 23);
            this.numMaxResults.TabIndex = 5;
            this.numMaxResults.Value = new decimal(new int[] { 1000, 0, 0, 0 });
            this.numMaxResults.ValueChanged += new System.EventHandler(this.numMaxResults_ValueChanged);
            //
            // txtFilter
            //
            this.txtFilter.Location = new System.Drawing.Point(1082, 16);
            this.txtFilter.Name = "txtFilter";
            this.txtFilter.Size = new System.Drawing.Size(300, 23);
            this.txtFilter.TabIndex = 6;
            this.txtFilter.TextChanged += new System.EventHandler(this.txtFilter_TextChanged);
            //
            // lblStatus
            //
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Location = new System.Drawing.Point(20, 50);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(1360, 22);
            this.lblStatus.Text = "Ready. Choose a time range and click Query.";
            //
            // dgvRDP
            //
            this.dgvRDP.Name = "dgvRDP";
            this.dgvRDP.TabIndex = 10;
            //
            // dgvNetwork
            //
            this.dgvNetwork.Name = "dgvNetwork";
            this.dgvNetwork.TabIndex = 11;
            //
            // dgvShares
            //
            this.dgvShares.Name = "dgvShares";
            this.dgvShares.TabIndex = 12;
            //
            // dgvLocal
            //
            this.dgvLocal.Name = "dgvLocal";
            this.dgvLocal.TabIndex = 13;
            //
            // dgvAnyDesk
            //
            this.dgvAnyDesk.Name = "dgvAnyDesk";
            this.dgvAnyDesk.TabIndex = 14;
            //
            // dgvTeamViewer
            //
            this.dgvTeamViewer.Name = "dgvTeamViewer";
            this.dgvTeamViewer.TabIndex = 15;
            //
            // dgvSupremo
            //
            this.dgvSupremo.Name = "dgvSupremo";
            this.dgvSupremo.TabIndex = 16;
            //
            // dgvMeshCentral
            //
            this.dgvMeshCentral.Name = "dgvMeshCentral";
            this.dgvMeshCentral.TabIndex = 17;
            //
            // statusStrip
            //
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblStatusVersion,
            this.lblStatusSeparator,
            this.toolStripStatusMessage,
            this.linkStatusWebsite,
            this.toolStripStatusLinkedin});
            this.statusStrip.Location = new System.Drawing.Point(0, 838);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(1400, 22);
            this.statusStrip.TabIndex = 20;
            //
            // lblStatusVersion
            //
            this.lblStatusVersion.Name = "lblStatusVersion";
            this.lblStatusVersion.Text = "Version:";
            //
            // lblStatusSeparator
            //
            this.lblStatusSeparator.Name = "lblStatusSeparator";
            this.lblStatusSeparator.Text = "|";
            //
            // toolStripStatusMessage
            //
            this.toolStripStatusMessage.Name = "toolStripStatusMessage";
            this.toolStripStatusMessage.Spring = true;
            this.toolStripStatusMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // linkStatusWebsite
            //
            this.linkStatusWebsite.IsLink = true;
            this.linkStatusWebsite.Name = "linkStatusWebsite";
            this.linkStatusWebsite.Text = "Alex Sample";
            this.linkStatusWebsite.Click += new System.EventHandler(this.linkStatusWebsite_Click);
            //
            // toolStripStatusLinkedin
            //
            this.toolStripStatusLinkedin.IsLink = true;
            this.toolStripStatusLinkedin.Name = "toolStripStatusLinkedin";
            this.toolStripStatusLinkedin.Text = "LinkedIn";
            this.toolStripStatusLinkedin.Click += new System.EventHandler(this.toolStripStatusLinkedin_Click);
            //
            // FrmMain
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1400, 860);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.panelHeader);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MinimumSize = new System.Drawing.Size(1000, 600);
            this.Name = "FrmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WinLogAudit";
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxResults)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvRDP)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvNetwork)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvShares)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvLocal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvAnyDesk)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTeamViewer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvSupremo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvMeshCentral)).EndInit();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
