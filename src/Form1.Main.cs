/*
 * The main window's own start: its fields, the constructor that builds the window from the pieces
 * in the other parts (module tabs, home panel, sidebar panels, header buttons, menu, preview and
 * grid) and wires their handlers, and the module switch behind the home buttons and tabs.
 */
using System.ComponentModel;
using System.Data;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp;

public partial class Form1 : Form
{
    /// <summary>
    /// Passed through ScaleForDpi before use, so at 144 DPI (scale 1.5) the header is 84 pixels
    /// tall instead of 56.
    /// </summary>
    private const int HeaderToolbarHeight = 56;
    private const int ModuleTabStripHeight = 52;
    /// <summary>
    /// These three keys hold the default keeper, reviewer and binder names that
    /// ApplyVoucherCoverPersonDefaults reads through the registry store and
    /// SaveVoucherCoverPersonDefaults writes back.
    /// </summary>
    private const string VoucherCoverKeeperSettingKey = "VoucherCoverKeeperName";
    private const string VoucherCoverReviewerSettingKey = "VoucherCoverReviewerName";
    private const string VoucherCoverBinderSettingKey = "VoucherCoverBinderName";

    private IContainer components;

    private GraphicsList _template;
    private string _templatePath;
    /// <summary>
    /// Holds the table the grid and preview work on; OpenStandaloneModule clears it along with the
    /// path, sheet name and row index before loading a module's own table.
    /// </summary>
    private DataTable _excelData;
    private string _excelPath;
    private string _selectedSheetName;
    /// <summary>
    /// Zero-based, while the row selector shows the same row one-based, so selector value 3 means
    /// index 2.
    /// </summary>
    private int _currentRowIndex;

    private readonly CheckRegistryStore _checkRegistryStore;
    private BindingList<CheckRecord> _registeredRecords;
    /// <summary>
    /// None marks a view that is not a registered check, deposit or settlement view; UpdateStatus
    /// and the amount total both switch on it.
    /// </summary>
    private RegisteredPrintView _registeredPrintView = RegisteredPrintView.None;
    private bool _showingRegistryGrid;
    private string _pendingPreviewRecordId;
    private string _activeModuleKey;
    private string _activeModuleSheetName;

    /// <summary>
    /// While set, OnRowChanged returns at once, so moving the selection from code does not feed
    /// back into the row index.
    /// </summary>
    private bool _suppressSelectionSync;
    private bool _suppressRegistryRefresh;
    /// <summary>
    /// Raised only for the span of LoadTemplate in OpenStandaloneModule and lowered in a finally
    /// block, so an exception there cannot leave it stuck on.
    /// </summary>
    private bool _suppressTemplateAutoLoad;
    private bool _loadingRecordInputs;

    /// <summary>
    /// The comparer makes lookups ignore case, so keys that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, TemplateCacheEntry> _templateCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _fieldOverrides = new();

    private bool _isEditMode;
    private GraphicItem _selectedItem;
    private bool _isDragging;
    /// <summary>
    /// DeleteSelectedTemplateItem puts it back to -1 together with clearing the selection and the
    /// drag flag.
    /// </summary>
    private int _activeHandle = -1;
    private PointF _dragStartScreen;
    private PointF _resizeStartScreen;
    private float _dragStartLeft;
    private float _dragStartTop;
    private float _resizeStartW;
    private float _resizeStartH;
    private bool _needRotateForPrint;
    /// <summary>
    /// Stays 0 until ScaleForDpi first runs, which measures the screen once and keeps the factor
    /// for every later call.
    /// </summary>
    private float _dpiScale;

    private DataGridView _dataGrid;
    private GroupBox _dataGroup;
    private Panel _previewPanel;
    private NumericUpDown _rowSelector;
    private ToolStripStatusLabel _statusLabel;
    private TextBox _infoTextBox;
    private Label _registryStatusLabel;
    private Panel _homePanel;
    private Control _workArea;
    private Control _recordInputPanel;
    private FlowLayoutPanel _moduleTabFlow;
    /// <summary>
    /// SetActiveModule walks this map and highlights the button whose key equals the module key it
    /// is given.
    /// </summary>
    private readonly Dictionary<string, Button> _moduleTabButtons = new();

    private ToolStripMenuItem _editModeButton;
    private ToolStripMenuItem _saveTemplateButton;
    private Button _editTemplateHeaderButton;
    private Button _saveTemplateHeaderButton;
    private Button _deleteTemplateHeaderButton;
    private Button _offsetTemplateHeaderButton;
    private Button _voucherPeopleHeaderButton;
    private Control _offsetGroup;
    private Control _offsetPlaceholder;

    private DateTimePicker _inputPrintDate;
    private TextBox _inputInvoiceNumber;
    private TextBox _inputPayerName;
    private TextBox _inputPayerAccount;
    private TextBox _inputPayerBank;
    private TextBox _inputPayeeName;
    private TextBox _inputPayeeAccount;
    private TextBox _inputPayeeBank;
    private TextBox _inputAmount;
    private TextBox _inputPurpose;
    private TextBox _inputTicketNumber;
    private TextBox _inputHandlerName;
    private TextBox _inputHandlerIdNumber;
    private TextBox _inputHandlerPhone;
    private TextBox _inputSettlementMark;
    private TextBox _inputNotes;

    public Form1()
    {
        InitializeComponent();
        // The store is created before the records list because the list comes from it.
        _checkRegistryStore = new CheckRegistryStore();
        _registeredRecords = _checkRegistryStore.CreateEditableRecords();

        SuspendLayout();
        Text = "明远的打印软件";
        ClientSize = new Size(1440, 900);
        MinimumSize = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("微软雅黑", 9F);
        BackColor = Color.FromArgb(248, 250, 252);
        KeyPreview = true;
        KeyDown += Form1_KeyDown;

        // The work area must exist before OpenModule runs at the end, because OpenModule calls
        // EndEdit on the grid that CreateWorkArea builds.
        _workArea = CreateWorkArea();
        _homePanel = CreateHomePanel();
        var tabs = CreateModuleTabStrip();
        tabs.Dock = DockStyle.Top;
        // The header toolbar creates the people button that SetActiveModule shows or hides, so it
        // too must be built before OpenModule.
        var header = CreateHeaderToolbar();
        var menu = CreateMainMenu();
        var status = new StatusStrip { BackColor = Color.White };
        _statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        status.Items.Add(_statusLabel);

        // Docking follows the reverse of this order: the status strip docks to the bottom first,
        // then the menu, header and tabs stack down from the top, and the home panel and work area
        // fill what is left, with only one of them visible.
        Controls.Add(_workArea);
        Controls.Add(_homePanel);
        Controls.Add(tabs);
        Controls.Add(header);
        Controls.Add(menu);
        Controls.Add(status);
        MainMenuStrip = menu;
        ResumeLayout(true);

        UpdateTemplateInfo();
        UpdateStatus();
        UpdateRegistryStatus();
        // Starting on "home" shows the home panel and leaves the work area hidden, as it was
        // created.
        OpenModule("home");
    }

    private MenuStrip CreateMainMenu()
    {
        var menu = new MenuStrip { Dock = DockStyle.Top, BackColor = Color.White };

        var dataMenu = new ToolStripMenuItem("数据");
        dataMenu.DropDownItems.Add("开票登记", null, OnOpenRegistry);
        dataMenu.DropDownItems.Add("修改数据路径...", null, OnChangeDataPath);
        dataMenu.DropDownItems.Add("选择Sheet...", null, OnChangeSheet);

        var printMenu = new ToolStripMenuItem("打印");
        printMenu.DropDownItems.Add("打印预览", null, OnPrintPreview);
        printMenu.DropDownItems.Add("打印当前", null, OnPrintCurrent);
        printMenu.DropDownItems.Add("批量打印", null, OnPrintBatch);

        var templateMenu = new ToolStripMenuItem("模板");
        // CheckOnClick makes each click flip Checked, which raises CheckedChanged and so runs
        // OnEditModeToggled for both turning edit mode on and off.
        _editModeButton = new ToolStripMenuItem("编辑模式") { CheckOnClick = true };
        _editModeButton.CheckedChanged += OnEditModeToggled;
        // Save starts disabled and is kept in a field so other code can enable it later.
        _saveTemplateButton = new ToolStripMenuItem("保存模板", null, OnSaveTemplate) { Enabled = false };
        templateMenu.DropDownItems.Add(_editModeButton);
        templateMenu.DropDownItems.Add(_saveTemplateButton);

        menu.Items.Add(dataMenu);
        menu.Items.Add(printMenu);
        menu.Items.Add(templateMenu);
        return menu;
    }

    private Panel CreateHeaderToolbar()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = ScaleForDpi(HeaderToolbarHeight),
            BackColor = Color.White,
            Padding = new Padding(14, 0, 14, 0)
        };
        var title = new Label
        {
            Text = "票据打印",
            Dock = DockStyle.Left,
            Width = 160,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("微软雅黑", 13F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42)
        };
        // Right-to-left flow places the first button added at the right edge, so "批量打印" ends up
        // rightmost and the edit-template button leftmost.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        _editTemplateHeaderButton = CreateHeaderButton("编辑模板", ToggleTemplateEditMode, false);
        _saveTemplateHeaderButton = CreateHeaderButton("保存模板", OnSaveTemplate, false);
        _deleteTemplateHeaderButton = CreateHeaderButton("删除字段", (s, e) => DeleteSelectedTemplateItem(), false);
        _offsetTemplateHeaderButton = CreateHeaderButton("整体偏移", (s, e) => ShowTemplateOffsetDialog(), false);
        _voucherPeopleHeaderButton = CreateHeaderButton("人员设置", (s, e) => ShowVoucherCoverPeopleSettings(), false);
        // These three start hidden, while the edit and offset buttons stay visible;
        // SetActiveModule later shows the people button only for the voucher cover module.
        _saveTemplateHeaderButton.Visible = false;
        _deleteTemplateHeaderButton.Visible = false;
        _voucherPeopleHeaderButton.Visible = false;

        buttons.Controls.Add(CreateHeaderButton("批量打印", OnPrintBatch, true));
        buttons.Controls.Add(CreateHeaderButton("打印当前", OnPrintCurrent, true));
        buttons.Controls.Add(CreateHeaderButton("打印预览", OnPrintPreview, false));
        buttons.Controls.Add(_voucherPeopleHeaderButton);
        buttons.Controls.Add(_offsetTemplateHeaderButton);
        buttons.Controls.Add(_deleteTemplateHeaderButton);
        buttons.Controls.Add(_saveTemplateHeaderButton);
        buttons.Controls.Add(_editTemplateHeaderButton);

        // The buttons are added before the title so the title docks left first and the fill panel
        // takes the remaining width.
        header.Controls.Add(buttons);
        header.Controls.Add(title);
        return header;
    }

    private Control CreateWorkArea()
    {
        // Hidden until ShowWorkArea runs, so the home panel is the only fill control seen at
        // start.
        var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), Visible = false };

        var sidebar = new Panel { Dock = DockStyle.Left, Width = ScaleForDpi(370), AutoScroll = true, Padding = new Padding(0, 0, 10, 0) };
        _infoTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Top,
            Height = ScaleForDpi(160),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White
        };
        // The edit panel is built hidden, and the placeholder label below it stands in its slot in
        // the sidebar.
        _offsetGroup = CreateTemplateEditPanel();
        _offsetPlaceholder = new Label
        {
            Text = "点击“编辑模板”后可拖动、缩放和删除字段",
            Dock = DockStyle.Top,
            Height = ScaleForDpi(40),
            ForeColor = Color.FromArgb(100, 116, 139),
            TextAlign = ContentAlignment.MiddleLeft
        };
        _recordInputPanel = CreateRecordInputPanel();
        // Docked controls stack from the last one added, so the registry panel ends up on top.
        sidebar.Controls.Add(_infoTextBox);
        sidebar.Controls.Add(_offsetPlaceholder);
        sidebar.Controls.Add(_offsetGroup);
        sidebar.Controls.Add(_recordInputPanel);
        sidebar.Controls.Add(CreateRegistryControlPanel());

        // Horizontal orientation stacks the panes vertically: the preview goes in the top pane and
        // the data grid in the bottom one.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = ScaleForDpi(420)
        };

        _previewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.DarkGray };
        _previewPanel.Paint += PreviewPanel_Paint;
        _previewPanel.MouseClick += PreviewPanel_FieldValueClick;
        // Repainting on every resize keeps the preview drawn for the panel's current size.
        _previewPanel.Resize += (s, e) => _previewPanel.Invalidate();
        split.Panel1.Controls.Add(_previewPanel);

        _dataGroup = new GroupBox { Text = "数据", Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8) };
        _dataGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RowHeadersWidth = 28
        };
        _dataGrid.SelectionChanged += DataGrid_SelectionChanged;
        _dataGrid.CellEndEdit += DataGrid_CellEndEdit;
        _dataGrid.CellDoubleClick += DataGrid_CellDoubleClick;
        // Row styles are reapplied after each binding pass, since rebinding rebuilds the grid
        // rows.
        _dataGrid.DataBindingComplete += (s, e) => ApplyVoidedRowStyles();

        var rowBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 4, 0, 0) };
        // Starts at a range of 1 to 1; OpenStandaloneModule later raises Maximum to the row count.
        _rowSelector = new NumericUpDown { Minimum = 1, Maximum = 1, Value = 1, Width = 80 };
        _rowSelector.ValueChanged += (s, e) => OnRowChanged();
        rowBar.Controls.Add(new Label { Text = "当前行", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        rowBar.Controls.Add(_rowSelector);

        _dataGroup.Controls.Add(_dataGrid);
        _dataGroup.Controls.Add(rowBar);
        split.Panel2.Controls.Add(_dataGroup);

        // The split is added before the sidebar, so the sidebar docks left first and the split
        // fills the rest.
        area.Controls.Add(split);
        area.Controls.Add(sidebar);
        return area;
    }

    private GroupBox CreateTemplateEditPanel()
    {
        var group = new GroupBox
        {
            Text = "  模板调整  ",
            Dock = DockStyle.Top,
            Height = ScaleForDpi(150),
            BackColor = Color.White,
            Padding = new Padding(10),
            Visible = false
        };
        var tips = new Label
        {
            Text = "点击选中字段，拖动移动，拖动角点缩放；方向键移动 1mm（Ctrl 0.1mm，Shift 5mm）；Delete 删除；双击编辑属性。",
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(71, 85, 105)
        };
        // The offset button docks to the bottom because it is added after the tips label, which
        // then fills the space above it.
        var offset = CreateSmallActionButton("整体偏移");
        offset.Click += (s, e) => ShowTemplateOffsetDialog();
        offset.Dock = DockStyle.Bottom;
        group.Controls.Add(tips);
        group.Controls.Add(offset);
        return group;
    }

    /// <summary>
    /// Converts a size given at 96 DPI into device pixels: at 144 DPI the factor is 1.5, so 370
    /// becomes 555; a reported DPI of 0 falls back to a factor of 1.
    /// </summary>
    private int ScaleForDpi(int value)
    {
        if (_dpiScale <= 0)
        {
            using var graphics = CreateGraphics();
            _dpiScale = graphics.DpiX > 0 ? graphics.DpiX / 96f : 1f;
        }
        return (int)Math.Round(value * _dpiScale);
    }

    private Button CreateHomeModuleButton(string title, string glyph, Color accent, Color background, Action onClick)
    {
        var button = new Button
        {
            Text = title,
            Dock = DockStyle.Fill,
            Margin = new Padding(8),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(15, 23, 42),
            Font = new Font("微软雅黑", 12F, FontStyle.Bold),
            TextAlign = ContentAlignment.BottomCenter,
            Padding = new Padding(0, 0, 0, 36),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(226, 232, 240);
        button.FlatAppearance.MouseOverBackColor = background;
        button.Paint += (s, e) =>
        {
            const int size = 64;
            // The 64-pixel circle is centred across and set above the mid-line, never closer than
            // 12 pixels to the top: for a height of 200 its top is 28, and for a height of 120 the
            // formula gives -12, so it sits at 12.
            var circle = new Rectangle((button.Width - size) / 2, Math.Max(12, button.Height / 2 - size - 8), size, size);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(background);
            e.Graphics.FillEllipse(fill, circle);
            TextRenderer.DrawText(e.Graphics, glyph, new Font("微软雅黑", 20F, FontStyle.Bold), circle, accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        button.Click += (s, e) => onClick();
        return button;
    }

    /// <summary>
    /// Keys that match no case do nothing; the EndEdit above still runs for every key, including
    /// the dialog ones.
    /// </summary>
    private void OpenModule(string key)
    {
        // Clicking a tab commits a cell edit on Windows, where the grid loses the focus; Mono keeps it.
        _dataGrid.EndEdit();
        switch (key)
        {
            case "home":
                _workArea.Visible = false;
                _homePanel.Visible = true;
                SetActiveModule("home");
                break;
            case "check":
                LoadRegisteredView(RegisteredPrintView.Check);
                break;
            case "deposit":
                LoadRegisteredView(RegisteredPrintView.Deposit);
                break;
            case "settlement":
                LoadRegisteredView(RegisteredPrintView.Settlement);
                break;
            case "party":
                OpenPartyManager(0);
                break;
            case "license":
                // The registration dialog is modal and disposed when it closes; the current module
                // and view stay as they were.
                using (var registrationForm = new RegistrationForm())
                {
                    registrationForm.ShowDialog(this);
                }
                break;
            case "expense":
            case "voucherCover":
                OpenStandaloneModule(key);
                break;
        }
    }

    /// <summary>
    /// Opens a module that prints its own table: the stored table first, else the template's data
    /// file, else an empty table. Nothing of the module shown before stays in _excelData.
    /// </summary>
    private void OpenStandaloneModule(string key)
    {
        // Only "expense" and "voucherCover" reach this method, and any key other than "expense"
        // takes the voucher cover table name.
        var tableName = key == "expense" ? "经费报账" : "记账凭证封面";
        var templateName = Path.Combine("Templates", tableName + ".template.json");
        var templateFile = FindTemplateFile(templateName);
        // A missing template returns before any field is reset, so the module shown before stays
        // loaded.
        if (templateFile == null)
        {
            MessageBox.Show("找不到模板文件: " + templateName, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ShowWorkArea();
        SetActiveModule(key);
        // The registered view and registry-grid flags are cleared so status and amount totals
        // treat this as a standalone module.
        _registeredPrintView = RegisteredPrintView.None;
        _showingRegistryGrid = false;
        _activeModuleKey = key;
        _excelData = null;
        _excelPath = null;
        _selectedSheetName = null;
        _currentRowIndex = 0;

        // The suppression flag wraps only this LoadTemplate call, and the finally block lowers it
        // even if loading throws.
        _suppressTemplateAutoLoad = true;
        try
        {
            LoadTemplate(templateFile, false);
        }
        finally
        {
            _suppressTemplateAutoLoad = false;
        }

        // Lookup order: the store's saved table for this key, then an import of the template's
        // data file, then an empty table named after the module.
        if (!_checkRegistryStore.TryLoadModuleTable(key, out var table, out var sheetName))
        {
            table = new DataTable(tableName);
            sheetName = tableName;
            // Without a template there is no data file name to look up, so the empty table is
            // kept.
            var dataPath = _template == null ? null : FindTemplateDataFile(templateFile, _template.Datafilename);
            if (dataPath != null)
            {
                try
                {
                    table = _checkRegistryStore.ImportModuleExcel(key, dataPath, _template.Datafileindex);
                    sheetName = table.TableName;
                    _excelPath = dataPath;
                }
                catch (Exception ex)
                {
                    // A failed import is reported, and the empty table created above stays in use.
                    MessageBox.Show("导入数据文件失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        _excelData = table;
        _activeModuleSheetName = sheetName;
        // When no data file was imported, the path falls back to the store's own file, so
        // UpdateStatus still has a data entry to show.
        _excelPath ??= _checkRegistryStore.FilePath;
        // Column repair depends on the module and runs before binding, so the grid shows the
        // repaired columns.
        if (key == "expense")
            EnsureExpenseDataColumns(_excelData);
        else
            EnsureVoucherCoverDateColumns(_excelData);

        // Grid setup runs before the new data source is attached.
        ConfigureExcelGrid();
        _dataGrid.DataSource = _excelData;
        _dataGroup.Text = "数据表：" + tableName;
        if (key == "expense")
            ApplyFixedColumnWidths();
        else
            ConfigureStandaloneDateGrid();

        // The maximum never drops below 1: 0 rows gives 1 and 5 rows gives 5, so setting Value to
        // 1 is always in range.
        _rowSelector.Maximum = Math.Max(1, _excelData.Rows.Count);
        _rowSelector.Value = 1;
        if (_excelData.Rows.Count > 0)
            SelectPreviewGridRow(0);

        // Template fields are matched against column names only when there are columns to match.
        if (_template != null && _excelData.Columns.Count > 0)
            DtzFileReader.UpdateFieldsFromExcel(_template, GetCurrentColumnNames());

        UpdateTemplateInfo();
        UpdateStatus();
        UpdateRegistryStatus();
        _previewPanel.Invalidate();
    }

    private void SetActiveModule(string key)
    {
        foreach (var pair in _moduleTabButtons)
        {
            var active = pair.Key == key;
            pair.Value.BackColor = active ? Color.White : Color.FromArgb(241, 245, 249);
            pair.Value.ForeColor = active ? Color.FromArgb(37, 99, 235) : Color.FromArgb(71, 85, 105);
        }

        // Only the voucher cover module shows the people button, and only the three registered
        // views show the record input panel.
        _voucherPeopleHeaderButton.Visible = key == "voucherCover";
        _recordInputPanel.Visible = key is "check" or "deposit" or "settlement";
    }

    private void ShowWorkArea()
    {
        _homePanel.Visible = false;
        _workArea.Visible = true;
    }

    private bool IsExpenseModule()
    {
        return _activeModuleKey == "expense";
    }

    /// <summary>
    /// A missing template or a non-positive source DPI falls back to 96, so the conversions below
    /// never divide by zero.
    /// </summary>
    private float TemplateDpiX => _template != null && _template.SourcedpiX > 0 ? _template.SourcedpiX : 96f;

    private float TemplateDpiY => _template != null && _template.SourcedpiY > 0 ? _template.SourcedpiY : 96f;

    /// <summary>
    /// Converts template units to millimetres: at 96 DPI, 96 units are 25.4 mm; at 300 DPI, 300
    /// units are 25.4 mm.
    /// </summary>
    private float TemplateUnitToMmX(float value) => value / TemplateDpiX * 25.4f;

    private float TemplateUnitToMmY(float value) => value / TemplateDpiY * 25.4f;

    /// <summary>
    /// The inverse conversion: at 96 DPI, 1 mm becomes about 3.78 template units.
    /// </summary>
    private float MmToTemplateUnitX(float mm) => mm / 25.4f * TemplateDpiX;

    private float MmToTemplateUnitY(float mm) => mm / 25.4f * TemplateDpiY;

    private void DeleteSelectedTemplateItem()
    {
        if (_template == null || _selectedItem == null)
        {
            _statusLabel.Text = "请先在预览中选中要删除的字段";
            return;
        }

        // The status label uses the first non-blank of description, field name and text, or "字段"
        // when all three are blank.
        string label = FirstNonEmpty(_selectedItem.Descrip ?? "", _selectedItem.Field ?? "", _selectedItem.Text ?? "", "字段");
        // The item is removed from the template in memory only; the status text tells the user
        // that saving the template makes the removal permanent.
        _template.Items.Remove(_selectedItem);
        // Selection and drag state are cleared together, so no handle or drag is left pointing at
        // the removed item.
        _selectedItem = null;
        _isDragging = false;
        _activeHandle = -1;
        _previewPanel.Invalidate();
        _statusLabel.Text = $"已删除“{label}”，保存模板后生效";
    }

    private ItemPropertyDialog CreateItemPropertyDialog(GraphicItem item)
    {
        // The dialog receives the template's DPI on both axes so it can convert between template
        // units and millimetres the same way as the helpers above.
        return new ItemPropertyDialog(item, TemplateDpiX, TemplateDpiY);
    }
}
