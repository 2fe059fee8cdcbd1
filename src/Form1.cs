/*
 * Lists the desktop's visible, unowned, non-tool top-level windows that have a title in an
 * owner-drawn list box, each with its icon, and switches to the one the user picks. On load,
 * DoEnum passes EnumWindowFunc to EnumWindows. For each window kept, the title goes into the list
 * box and the handle and icon go into oHWNDs and oIcons, so the three stay in step by index.
 * lstProcesses_DrawItem reads the icon by item index, and lstProcesses_Click reads the handle the
 * same way to restore or front that window. The up and down buttons only scroll the list, and the
 * application exits as soon as the form loses activation.
 */
namespace M2Switch
{

  using System;
  using System.Drawing;
  using System.ComponentModel;
  using System.Collections;
  using System.Windows.Forms;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using System.Text;

  public class Form1 : Form
  {
    #region "Constants"

    /// <summary>
    /// Values passed to the user32 calls below; the two style flags are tested as bit masks on what
    /// GetWindowLong returns for GWL_STYLE and GWL_EXSTYLE.
    /// </summary>
    public const int WS_VISIBLE = 0x10000000;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WM_GETICON = 0x007F;
    public const int GW_OWNER = 4;
    public const int ICON_SMALL = 0;
    public const int ICON_BIG = 1;
    public const int ICON_SMALL2 = 2;
    public const int GCL_HICON = -14;
    public const int GCL_HICONSM = -34;
    public const int GWL_STYLE = -16;
    public const int GWL_EXSTYLE = -20;

    #endregion

    #region "Windows API Library Function Declarations"

    [DllImport("user32", EntryPoint = "GetClassLong")]
    public static extern int GetClassLong(
      int hwnd,
      int index
      );

    [DllImport("user32", EntryPoint = "GetWindowLong")]
    public static extern int GetWindowLong(
      int hwnd,
      int index
      );

    [DllImport("user32", EntryPoint = "IsIconic")]
    public static extern int IsIconic(
      int hwnd
      );

    [DllImport("user32", EntryPoint = "OpenIcon")]
    public static extern int OpenIcon(
      int hwnd
      );

    [DllImport("user32", EntryPoint = "EnumWindows")]
    public static extern int EnumWindows(
      EnumWindowCallback lpEnumFunc,
      int lParam
      );

    [DllImport("user32", EntryPoint = "GetWindow")]
    public static extern int GetWindow(
      int Target,
      int Cmd
      );

    [DllImport("user32", EntryPoint = "GetWindowText")]
    public static extern int GetWindowText(
      int hwnd,
      [Out]
			StringBuilder sText,
      int cch
      );

    [DllImport("user32", EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(
      int hwnd
      );

    [DllImport("user32", EntryPoint = "SendMessage")]
    public static extern int SendMessage(
      int hwnd,
      int wMsg,
      int wParam,
      IntPtr lParam
      );

    #endregion

    #region "Structures"

    /// <summary>
    /// Signature EnumWindows calls once per top-level window; returning false from it would stop
    /// the enumeration early.
    /// </summary>
    public delegate bool EnumWindowCallback(
      int winHwnd,
      int lParam
      );

    #endregion

    #region "Form Designer Stuff"

    [AccessedThroughProperty("lstProcesses")]
    ListBox _lstProcesses;

    [AccessedThroughProperty("btnUp")]
    Button _btnUp;

    [AccessedThroughProperty("btnDown")]
    Button _btnDown;

    bool bReady;
    /// <summary>
    /// Handles stored as IntPtr, one per list item in list order; oIcons holds one Icon per item in
    /// the same order, and both are indexed by list item index.
    /// </summary>
    public ArrayList oHWNDs;
    public ArrayList oIcons;

    public Form1()
    {
      // Form events are hooked here, while list and button events are hooked by the property
      // setters when InitializeComponent assigns the controls.
      Load += new EventHandler(Form1_Load);
      Deactivate += new EventHandler(Form1_Deactivate);
      oHWNDs = new ArrayList();
      oIcons = new ArrayList();

      //Required by the Windows Form Designer
      InitializeComponent();
    }

    //Form overrides dispose to clean up the component list.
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

    //Required by the Windows Form Designer
    IContainer components;

    //NOTE: The following procedure is required by the Windows Form Designer

    //It can be modified using the Windows Form Designer.  
    //Do not modify it using the code editor.
    internal virtual System.Windows.Forms.ListBox lstProcesses
    {
      get
      {
        return _lstProcesses;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      set
      {
        // Handlers are removed from the old control before the new one is stored, so a replaced
        // control stops raising them; assigning null just detaches.
        if (_lstProcesses != null)
        {
          _lstProcesses.DrawItem -= lstProcesses_DrawItem;
          _lstProcesses.Click -= lstProcesses_Click;
          _lstProcesses.KeyUp -= lstProcesses_KeyUp;

        }
        _lstProcesses = value;
        if (_lstProcesses != null)
        {
          _lstProcesses.DrawItem += lstProcesses_DrawItem;
          _lstProcesses.Click += lstProcesses_Click;
          _lstProcesses.KeyUp += lstProcesses_KeyUp;
        }
      }
    }

    internal virtual System.Windows.Forms.Button btnUp
    {
      get
      {
        return _btnUp;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      set
      {
        if (_btnUp != null)
        {
          _btnUp.Click -= btnUp_Click;
        }
        _btnUp = value;
        if (_btnUp != null)
        {
          _btnUp.Click += btnUp_Click;
        }
      }
    }

    internal virtual System.Windows.Forms.Button btnDown
    {
      get
      {
        return _btnDown;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      set
      {
        if (_btnDown != null)
        {
          _btnDown.Click -= btnDown_Click;
        }
        _btnDown = value;
        if (_btnDown != null)
        {
          _btnDown.Click += btnDown_Click;
        }
      }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
      this.lstProcesses = new System.Windows.Forms.ListBox();
      this.btnUp = new System.Windows.Forms.Button();
      this.btnDown = new System.Windows.Forms.Button();
      this.SuspendLayout();
      //lstProcesses
      this.lstProcesses.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
      this.lstProcesses.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
      this.lstProcesses.ItemHeight = 32;
      this.lstProcesses.Location = new System.Drawing.Point(8, 8);
      this.lstProcesses.Name = "lstProcesses";
      this.lstProcesses.Size = new System.Drawing.Size(488, 164);
      this.lstProcesses.TabIndex = 0;
      //btnUp
      this.btnUp.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
      this.btnUp.Font = new System.Drawing.Font("Wingdings 3", 26.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(2)));
      this.btnUp.Location = new System.Drawing.Point(512, 8);
      this.btnUp.Name = "btnUp";
      this.btnUp.Size = new System.Drawing.Size(64, 64);
      this.btnUp.TabIndex = 2;
      this.btnUp.Text = "p";
      //btnDown
      this.btnDown.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
      this.btnDown.Font = new System.Drawing.Font("Wingdings 3", 26.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(2)));
      this.btnDown.Location = new System.Drawing.Point(512, 112);
      this.btnDown.Name = "btnDown";
      this.btnDown.Size = new System.Drawing.Size(64, 64);
      this.btnDown.TabIndex = 3;
      this.btnDown.Text = "q";
      //Form1
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(592, 190);
      this.Controls.Add(this.btnDown);
      this.Controls.Add(this.btnUp);
      this.Controls.Add(this.lstProcesses);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "Form1";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "M2Switch (author@example.com)";
      this.ResumeLayout(false);

    }

    #endregion

    [STAThread]
    public static void Main()
    {
      Application.Run(new Form1());
    }

    private void DoEnum()
    {
      lstProcesses.Items.Clear();
      EnumWindows(EnumWindowFunc, 0);
    }

    public bool EnumWindowFunc(int winHwnd, int lParam)
    {
      int iStyle;
      int iExStyle;
      IntPtr hWinHwnd = new System.IntPtr(winHwnd);
      iStyle = GetWindowLong(winHwnd, GWL_STYLE);
      iExStyle = GetWindowLong(winHwnd, GWL_EXSTYLE);

      // The non-short-circuit & evaluates all three tests; a window is kept only if WS_VISIBLE is
      // set, WS_EX_TOOLWINDOW is clear and GetWindow reports no owner (0).
      if ((iStyle & WS_VISIBLE) == WS_VISIBLE & !((iExStyle & WS_EX_TOOLWINDOW) == WS_EX_TOOLWINDOW) & GetWindow(winHwnd, GW_OWNER) == 0)
      {
        // GetWindowText copies at most cch characters including the terminator, so titles longer
        // than 99 characters are cut.
        var sTitle = new StringBuilder(100);
        Icon icon;
        IntPtr HICON;

        GetWindowText(winHwnd, sTitle, sTitle.Capacity);

        // Untitled windows add nothing to any of the three lists, which keeps their indexes
        // aligned, and return true so enumeration goes on.
        if (sTitle.ToString() == "")
        {
          return true;
        }
        this.lstProcesses.Items.Add(sTitle.ToString());
        oHWNDs.Add(hWinHwnd);
        // Icon lookup falls back from the class icon to the WM_GETICON big icon and then to the
        // stock WinLogo, so every added title gets exactly one icon entry.
        HICON = new System.IntPtr(GetClassLong(winHwnd, GCL_HICON));
        if (HICON.ToInt32() != 0)
        {
          icon = Icon.FromHandle(HICON);
          oIcons.Add(icon);
        }
        else
        {
          HICON = new System.IntPtr(SendMessage(winHwnd, WM_GETICON, ICON_BIG, IntPtr.Zero));
          System.Diagnostics.Trace.WriteLine("Alternate Icon :" + HICON.ToString());
          if (HICON.ToInt32() != 0)
          {
            icon = Icon.FromHandle(HICON);
            oIcons.Add(icon);
          }
          else
          {
            oIcons.Add(SystemIcons.WinLogo);
          }
        }
      }
      // Returning true for every window makes EnumWindows visit all top-level windows.
      return true;
    }

    private void btnUp_Click(object sender, EventArgs e)
    {
      if (lstProcesses.Items.Count == 0)
      {
        return;
      }

      // Scrolls the visible rows by one without changing the selection, stopping once the first
      // item is the top row.
      if (lstProcesses.TopIndex != 0)
      {
        lstProcesses.TopIndex -= 1;
      }
    }

    private void btnDown_Click(object sender, EventArgs e)
    {
      if (lstProcesses.Items.Count == 0)
      {
        return;
      }

      // With 5 items TopIndex may be raised up to 4, the last item's index.
      if (lstProcesses.TopIndex != lstProcesses.Items.Count - 1)
      {
        lstProcesses.TopIndex += 1;
      }
    }

    private void Form1_Load(object sender, EventArgs e)
    {
      DoEnum();
    }

    private void Form1_Deactivate(object sender, EventArgs e)
    {
      // Picking a window activates it, which deactivates this form and so ends the application
      // after each switch.
      Application.Exit();
    }

    private void lstProcesses_DrawItem(object sender, DrawItemEventArgs e)
    {
      // The background is drawn before the empty check, and the check returns before oIcons is
      // indexed with the item index.
      e.DrawBackground();

      if (lstProcesses.Items.Count == 0)
      {
        return;
      }

      Graphics g = e.Graphics;
      Icon icon = (Icon)oIcons[e.Index];
      // y = (Index − TopIndex) × item height; item 3 with TopIndex 1 and height 32 draws at y 64,
      // with the 32×32 icon at x 0 and the text at x 35.
      Rectangle r = new Rectangle(0, e.Index * lstProcesses.GetItemHeight(e.Index) - lstProcesses.TopIndex * lstProcesses.GetItemHeight(e.Index), 32, 32);
      g.DrawIcon(icon, r);
      using (SolidBrush brush = new SolidBrush(lstProcesses.ForeColor))
      {
        e.Graphics.DrawString(lstProcesses.Items[e.Index].ToString(), lstProcesses.Font, brush, 35, e.Index * lstProcesses.GetItemHeight(e.Index) - lstProcesses.TopIndex * lstProcesses.GetItemHeight(e.Index));
      }
    }

    private void lstProcesses_KeyUp(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Enter)
      {
        // Enter reuses the click path; lstProcesses_Click never reads its EventArgs, so null is
        // passed.
        lstProcesses_Click(sender, null);
      }
    }

    private void lstProcesses_Click(object sender, EventArgs e)
    {
      if (lstProcesses.SelectedIndex != -1)
      {
        IntPtr WinHwnd = (IntPtr)oHWNDs[lstProcesses.SelectedIndex];
        // A nonzero IsIconic means the window is minimized; OpenIcon restores and activates it,
        // otherwise SetForegroundWindow brings it to the front.
        if (IsIconic(WinHwnd.ToInt32()) != 0)
        {
          OpenIcon(WinHwnd.ToInt32());
        }
        else
        {
          SetForegroundWindow(WinHwnd.ToInt32());
        }
      }
    }
  }
}
