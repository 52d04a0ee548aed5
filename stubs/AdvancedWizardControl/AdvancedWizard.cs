/*
 * Stand-in for the AdvancedWizardControl library (not on NuGet): the WinForms wizard control that the setup wizard
 * uses, with only the members it calls. It shows one page at a time and moves with its Back, Next, Cancel and Finish
 * buttons, raising PageChanged on every page change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AdvancedWizardControl.EventArguments;
using AdvancedWizardControl.WizardPages;

namespace AdvancedWizardControl.Enums
{
    public enum ButtonLayoutKind { Default, CenterCancelPlacement }
}

namespace AdvancedWizardControl.EventArguments
{
    public class WizardPageChangedEventArgs : EventArgs
    {
        public WizardPageChangedEventArgs(AdvancedWizardPage aPage, int aPageIndex) { Page = aPage; PageIndex = aPageIndex; }
        public AdvancedWizardPage Page { get; }
        public int PageIndex { get; }
    }
}

namespace AdvancedWizardControl.WizardPages
{
    public class AdvancedWizardPage : Panel
    {
        readonly Panel HeaderPanel = new Panel { Dock = DockStyle.Top, Height = 56 };
        readonly Label TitleLabel = new Label { Location = new Point(8, 6), AutoSize = true };
        readonly Label SubTitleLabel = new Label { Location = new Point(16, 30), AutoSize = true };
        readonly PictureBox ImageBox = new PictureBox { Dock = DockStyle.Right, Width = 56, SizeMode = PictureBoxSizeMode.Zoom };

        public AdvancedWizardPage()
        {
            HeaderPanel.Controls.AddRange(new Control[] { ImageBox, TitleLabel, SubTitleLabel });
            Controls.Add(HeaderPanel);
        }

        /// <summary>Index of the page that comes before this one.</summary>
        public int PreviousPage { get; set; }
        public bool Header { get { return HeaderPanel.Visible; } set { HeaderPanel.Visible = value; } }
        public Color HeaderBackgroundColor { get { return HeaderPanel.BackColor; } set { HeaderPanel.BackColor = value; } }
        public Font HeaderFont { get { return TitleLabel.Font; } set { TitleLabel.Font = value; } }
        public Font SubTitleFont { get { return SubTitleLabel.Font; } set { SubTitleLabel.Font = value; } }
        public string HeaderTitle { get { return TitleLabel.Text; } set { TitleLabel.Text = value; } }
        public string SubTitle { get { return SubTitleLabel.Text; } set { SubTitleLabel.Text = value; } }
        public Image HeaderImage { get { return ImageBox.Image; } set { ImageBox.Image = value; } }
        public bool HeaderImageVisible { get { return ImageBox.Visible; } set { ImageBox.Visible = value; } }
    }
}

namespace AdvancedWizardControl.Wizard
{
    public class AdvancedWizard : UserControl
    {
        readonly FlowLayoutPanel ButtonBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
        readonly Button BtnBack = new Button(), BtnNext = new Button(), BtnCancel = new Button(), BtnFinish = new Button(), BtnHelp = new Button();
        int Current = -1;

        public AdvancedWizard()
        {
            ButtonBar.Controls.AddRange(new Control[] { BtnCancel, BtnFinish, BtnNext, BtnBack, BtnHelp });
            Controls.Add(ButtonBar);
            BtnBack.Click += (s, e) => GoToPage(Current - 1);
            BtnNext.Click += (s, e) => GoToPage(Current + 1);
            BtnCancel.Click += (s, e) => Cancel?.Invoke(this, EventArgs.Empty);
            BtnFinish.Click += (s, e) => Finish?.Invoke(this, EventArgs.Empty);
            BackButtonText = "< Back"; NextButtonText = "Next >"; CancelButtonText = "Cancel"; FinishButtonText = "Finish";
        }

        public List<AdvancedWizardPage> WizardPages { get; } = new List<AdvancedWizardPage>();
        public event EventHandler<WizardPageChangedEventArgs> PageChanged;
        public event EventHandler Finish;
        public event EventHandler Cancel;

        public string BackButtonText { get { return BtnBack.Text; } set { BtnBack.Text = value; } }
        public string NextButtonText { get { return BtnNext.Text; } set { BtnNext.Text = value; } }
        public string CancelButtonText { get { return BtnCancel.Text; } set { BtnCancel.Text = value; } }
        public string FinishButtonText { get { return BtnFinish.Text; } set { BtnFinish.Text = value; } }
        public string HelpButtonText { get { return BtnHelp.Text; } set { BtnHelp.Text = value; } }
        public bool BackButtonEnabled { get { return BtnBack.Enabled; } set { BtnBack.Enabled = value; } }
        public bool NextButtonEnabled { get { return BtnNext.Enabled; } set { BtnNext.Enabled = value; } }
        public bool FinishButtonEnabled { get { return BtnFinish.Enabled; } set { BtnFinish.Enabled = value; } }
        public bool CancelButton { get { return BtnCancel.Visible; } set { BtnCancel.Visible = value; } }
        public bool FinishButton { get { return BtnFinish.Visible; } set { BtnFinish.Visible = value; } }
        public bool HelpButton { get { return BtnHelp.Visible; } set { BtnHelp.Visible = value; } }
        public bool ButtonsVisible { get { return ButtonBar.Visible; } set { ButtonBar.Visible = value; } }
        public Enums.ButtonLayoutKind ButtonLayout { get; set; }
        public bool CurrentPageIsFinishPage { get; set; }
        public FlatStyle FlatStyle { get; set; }
        public bool ProcessKeys { get; set; }
        public bool TouchScreen { get; set; }

        /// <summary>Shows the page of that index alone and raises PageChanged.</summary>
        public void GoToPage(int aIndex)
        {
            if (aIndex < 0 || aIndex >= WizardPages.Count || aIndex == Current) return;
            Current = aIndex;
            for (int i = 0; i < WizardPages.Count; i++) WizardPages[i].Visible = i == aIndex;
            BtnBack.Enabled = aIndex > 0;
            BtnNext.Enabled = aIndex < WizardPages.Count - 1;
            PageChanged?.Invoke(this, new WizardPageChangedEventArgs(WizardPages[aIndex], aIndex));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Current < 0 && WizardPages.Count > 0) GoToPage(0);
        }
    }
}
