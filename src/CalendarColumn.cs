using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PrintApp
{
    /// <summary>
    /// 日期列：单元格以 yyyy-MM-dd 显示日期，编辑时用日期选择框。
    /// The bound column may hold DateTime values or date text; both show the same way, and an edit
    /// writes back a DateTime or "yyyy-MM-dd" text to match the bound column's type.
    /// </summary>
    public class CalendarColumn : DataGridViewColumn
    {
        internal const string DateFormat = "yyyy-MM-dd";

        public CalendarColumn() : base(new CalendarCell())
        {
            DefaultCellStyle.Format = DateFormat;
        }

        public override DataGridViewCell CellTemplate
        {
            get => base.CellTemplate;
            set
            {
                if (value != null && value is not CalendarCell)
                    throw new InvalidCastException("日期列只能使用 CalendarCell。");
                base.CellTemplate = value;
            }
        }
    }

    public class CalendarCell : DataGridViewTextBoxCell
    {
        // Mono's text-box cell puts its own TextBox in as the editing control when initialising
        // and sizes the editor from that TextBox, so on Mono those two base steps are skipped.
        private static readonly bool RunningOnMono = Type.GetType("Mono.Runtime") != null;

        public override Type EditType => typeof(CalendarEditingControl);

        public override Type ValueType => typeof(DateTime);

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            if (!RunningOnMono)
                base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            if (DataGridView?.EditingControl is not CalendarEditingControl picker)
                throw new InvalidOperationException("日期列的编辑控件不可用。");

            picker.EditingControlDataGridView = DataGridView;
            picker.EditingControlRowIndex = rowIndex;
            picker.ApplyCellStyleToEditingControl(dataGridViewCellStyle);
            picker.LoadDate(TryReadDate(Value, out var date) ? date : (DateTime?)null);
        }

        public override void PositionEditingControl(bool setLocation, bool setSize, Rectangle cellBounds, Rectangle cellClip,
            DataGridViewCellStyle cellStyle, bool singleVerticalBorderAdded, bool singleHorizontalBorderAdded,
            bool isFirstDisplayedColumn, bool isFirstDisplayedRow)
        {
            if (!RunningOnMono)
            {
                base.PositionEditingControl(setLocation, setSize, cellBounds, cellClip, cellStyle, singleVerticalBorderAdded,
                    singleHorizontalBorderAdded, isFirstDisplayedColumn, isFirstDisplayedRow);
                return;
            }

            var editor = DataGridView?.EditingControl;
            if (editor == null)
                return;
            // The picker covers the cell, less its right and bottom grid lines.
            var bounds = new Rectangle(cellBounds.X, cellBounds.Y, Math.Max(1, cellBounds.Width - 1), Math.Max(1, cellBounds.Height - 1));
            if (setLocation && setSize)
                editor.Bounds = bounds;
            else if (setLocation)
                editor.Location = bounds.Location;
            else if (setSize)
                editor.Size = bounds.Size;
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            // Date text shows like a DateTime ("2024/5/3" → "2024-05-03"); text that is not a date
            // is shown unchanged, and blank text like an empty cell.
            if (value is string text)
                value = string.IsNullOrWhiteSpace(text) ? DBNull.Value : TryReadDate(text, out var parsed) ? parsed : (object)text;
            return base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
        }

        public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
            TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
        {
            // Mono commits every edit, changed or not: an untouched picker keeps the cell's value
            // as it was, so entering and leaving a blank cell does not write today's date.
            if (RowIndex >= 0 && IsInEditMode &&
                DataGridView?.EditingControl is CalendarEditingControl picker && !picker.EditingControlValueChanged)
                return Value;

            var boundToText = BoundType() == typeof(string);
            var text = formattedValue is DateTime dateValue
                ? dateValue.ToString(CalendarColumn.DateFormat, CultureInfo.InvariantCulture)
                : Convert.ToString(formattedValue, CultureInfo.CurrentCulture)?.Trim() ?? "";
            if (text.Length == 0)
                return boundToText ? "" : cellStyle?.DataSourceNullValue ?? DBNull.Value;
            if (TryReadDate(text, out var date))
                return boundToText ? date.ToString(CalendarColumn.DateFormat, CultureInfo.InvariantCulture) : date;
            if (boundToText)
                return text;
            throw new FormatException($"“{text}”不是有效的日期。");
        }

        /// <summary>
        /// The type of the bound property (the DataTable column's type for a DataRowView), or
        /// DateTime for an unbound cell.
        /// </summary>
        private Type BoundType()
        {
            var item = RowIndex >= 0 ? OwningRow?.DataBoundItem : null;
            var name = OwningColumn?.DataPropertyName;
            if (item == null || string.IsNullOrEmpty(name))
                return typeof(DateTime);
            var property = TypeDescriptor.GetProperties(item).Find(name, true);
            if (property == null)
                return typeof(DateTime);
            return Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        }

        internal static bool TryReadDate(object value, out DateTime date)
        {
            switch (value)
            {
                case DateTime dateTime:
                    date = dateTime.Date;
                    return true;
                case DateTimeOffset offset:
                    date = offset.Date;
                    return true;
                case string text when !string.IsNullOrWhiteSpace(text):
                    text = text.Trim();
                    if (DateTime.TryParseExact(text, CalendarColumn.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                        || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
                        || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        date = date.Date;
                        return true;
                    }
                    break;
            }
            date = default;
            return false;
        }
    }

    /// <summary>
    /// The DateTimePicker hosted in a CalendarCell while it is edited.
    /// </summary>
    public class CalendarEditingControl : DateTimePicker, IDataGridViewEditingControl
    {
        // The drop-down month stays at 8 pt: Mono draws no day numbers once they outgrow their
        // cells, which the grid's 9 pt font does under a non-Chinese locale.
        private static readonly Font DropDownFont = new("微软雅黑", 8F);

        private bool _loading;
        private bool _hasDate;

        public CalendarEditingControl()
        {
            Format = DateTimePickerFormat.Custom;
            CustomFormat = CalendarColumn.DateFormat;
            CalendarFont = DropDownFont;
        }

        public DataGridView EditingControlDataGridView { get; set; }

        public int EditingControlRowIndex { get; set; }

        public bool EditingControlValueChanged { get; set; }

        public bool RepositionEditingControlOnValueChange => false;

        public Cursor EditingPanelCursor => Cursor;

        /// <summary>
        /// "yyyy-MM-dd", or "" while a cell that had no date is left untouched.
        /// </summary>
        public object EditingControlFormattedValue
        {
            get => _hasDate ? Value.ToString(CalendarColumn.DateFormat, CultureInfo.InvariantCulture) : "";
            set
            {
                if (CalendarCell.TryReadDate(value, out var date) && date >= MinDate && date <= MaxDate)
                    Value = date;
            }
        }

        /// <summary>
        /// Shows the cell's date (today for a blank cell) without marking the cell as changed.
        /// </summary>
        internal void LoadDate(DateTime? date)
        {
            _loading = true;
            try
            {
                var usable = date.HasValue && date.Value >= MinDate && date.Value <= MaxDate;
                Value = usable ? date!.Value : DateTime.Today;
                _hasDate = usable;
                EditingControlValueChanged = false;
            }
            finally
            {
                _loading = false;
            }
        }

        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context) => EditingControlFormattedValue;

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            if (dataGridViewCellStyle.Font != null)
                Font = dataGridViewCellStyle.Font;
            // Mono hands the picker's font on to its drop-down month, so that is set again after.
            CalendarFont = DropDownFont;
        }

        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            // The arrow and paging keys move between date parts and change them, so the picker
            // keeps them; other keys go to the grid when it wants them.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left:
                case Keys.Up:
                case Keys.Down:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.PageDown:
                case Keys.PageUp:
                    return true;
                default:
                    return !dataGridViewWantsInputKey;
            }
        }

        public void PrepareEditingControlForEdit(bool selectAll)
        {
        }

        protected override void OnValueChanged(EventArgs eventargs)
        {
            base.OnValueChanged(eventargs);
            if (_loading)
                return;
            _hasDate = true;
            EditingControlValueChanged = true;
            EditingControlDataGridView?.NotifyCurrentCellDirty(true);
        }
    }
}
