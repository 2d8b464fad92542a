/*
 * Lays out vertical time-grid lines on a timeline canvas whose horizontal scale is UnitSize pixels
 * per hour, measured from StartDate. DrawTimeLineGrid picks the finest step whose pixel width
 * reaches MinimumUnitWidth, rounds StartDate to the first line of that step and calls the virtual
 * DrawIncrementLines. The base DrawIncrementLines only prepares shared state: it finds which slice
 * of the window is new, moves curX, curDate and curLine to the first line inside it, and sets the
 * date, seconds and miliseconds flags. Subclasses call it first, then loop to maxX, drawing
 * through the abstract DrawLine. WindowStart and WindowEnd must be set before each call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rendario.Infra.LogViewer.Controls.Timeline
{
    /// <summary>
    /// State persists between calls: drawnFrom and drawnTo only widen, so only a fresh instance, or
    /// DrawnOnce set back to false, makes the next call cover the whole window again.
    /// </summary>
    public abstract class TimelineGrid
    {
       

        /// <summary>
        /// Значення яке позначає останні намальовану координату Х з правої сторони.
        /// Для того щоб не малювати нову сітку якщо отримали координату яка знаходиться в намальованій області.
        /// </summary>
        protected double maxX;
        /// <summary>
        /// Left edge, in pixels, of the slice drawn on the current call; the base method jumps the
        /// cursor past lines left of it.
        /// </summary>
        private double minX;
        /// <summary>
        /// Leftmost pixel already covered on this canvas; lowered when the window scrolls left past
        /// it.
        /// </summary>
        private double drawnFrom;
        /// <summary>
        /// Rightmost pixel already covered; raised when the window scrolls right past it.
        /// </summary>
        private double drawnTo;

        /// <summary>
        /// Subclasses place one vertical line at x with the given brush and return it; the drawing
        /// loops use this overload, passing curDate and curLine.
        /// </summary>
        public abstract Line DrawLine(Canvas grid, DateTime datetime, Brush brush, int majorEvery, double x, int line, int thicknes = -1, int zIndex = 1);

        public abstract Line DrawLine(Canvas grid, DateTime datetime, Brush brush, double x, int thicknes, int zIndex = 1);

        /// <summary>
        /// Інформація про вікно перегляду: Початок.
        /// Використовується для того щоб намальовувати сітку для того щоб вона не зникла навіть якщо поза обли
        /// </summary>
        public double WindowStart { get; set; }
        /// <summary>
        /// Інформація про вікно перегляду: Кінець.
        /// Використовується для того щоб намальовувати сітку для того щоб вона не зникла навіть якщо поза обли
        /// </summary>
        public double WindowEnd { get; set; }

        public Brush SecondsLineBrush { get; set; }
        public Brush MinuteLineBrush { get; set; }
        public Brush HourLineBrush { get; set; }
        public Brush DayLineBrush { get; set; }
        public Brush MonthLineBrush { get; set; }
        public Brush YearLineBrush { get; set; }
        /// <summary>
        /// Мінімальний розмір юнта (унт - розмір беззмісного понятяя між лініями сітки часу, наприклад 2-3-4-5-6 то відстань юн(1) - то розмір 1)
        /// Базується на логіці то одна лінія не вміщує 20 пикселів, то ми її к*60, а к*60 вже дорівнює 60 пикселям (на прикладі значення 20).
        /// </summary>
        public double MinimumUnitWidth { get; set; }
        /// <summary>
        /// Розмір одного юніта (наприклад один юніт (1 унт) = 1 година, 1 унт = 1 хвилина)
        /// </summary>
        public double UnitSize { get; set; }

        /// <summary>
        /// Початкова дата датчиків!!!
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Кінцева дата датчиків!!!
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Виводилась вже хоч оди сітка часу?
        /// </summary>
        public bool DrawnOnce { get; set; } 
        
        /// <summary>
        /// Висота майбутньої шкали часу. Потрібна для того щоб малювати лінії сітки часу до кінця майбутньої шкали часу.
        /// </summary>
        protected double Height { get; set; }
        /// <summary>
        /// Поточна дата для лінії яка будет нариваться
        /// </summary>
        protected DateTime curDate { get; set; }
        /// <summary>
        /// Поточна номер лінії.
        /// </summary>
        protected int curLine { get; set; }
        /// <summary>
        /// Поточна координата намальованої лінії
        /// </summary>
        protected double curX { get; set; }
        /// <summary>
        /// Метод DrawTimeLiveGrid на обо-статі класу TimeLineControl
        /// </summary>
        /// <param name="grid">Графічна сітка куди буде намальована шкала часу.</param>
        /// <param name="height">Висота майбутньої шкали часу. Потрібна для того щоб малювати лінії сітки часу до кінця майбутньої шкали часу.</param>
        public void DrawTimeLineGrid(Canvas grid, double height)
        {
            // Kept for the DrawLine overrides, which use it for line length, and for the axis
            // delimiter, which sits at its bottom.
            Height = height;

            

            // UnitSize is pixels per hour, since every offset below is TotalHours * UnitSize, so
            // each value is the pixel width of one step: dividing by 3600000 gives one
            // millisecond, by 360000 ten ms, by 36000 a hundred ms, by 3600 one second and by 120
            // thirty seconds; the multiplied values treat a month as 30 days and a year as 365.
            double singleMillisecond = UnitSize / 3600000.0;
            double singleTenMilliseconds = UnitSize / 360000.0;
            double singleHundredMilliseconds = UnitSize / 36000.0;
            double singleSecond = UnitSize / 3600.0;
            double singleHalfMinute = UnitSize / 120.0;
            double singleMinute = UnitSize / 60;
            double singleQuarterAnHour = UnitSize / 4;
            double singleHalfAnHour = UnitSize / 2;
            double singleHour = UnitSize;
            double singleHalfDay = UnitSize * 12;
            double singleDay = UnitSize * 24;
            double singleWeek = UnitSize * 24 * 7;
            double singleMonth = UnitSize * 24 * 30;
            double singleYear = UnitSize * 24 * 365;

            if (singleMillisecond >= MinimumUnitWidth)
                DrawIncrementLines(grid, new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second, StartDate.Millisecond), (new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second, StartDate.Millisecond) - StartDate).TotalHours * UnitSize, new TimeSpan(0, 0, 0, 0, 1), singleMillisecond, SecondsLineBrush);
            else if (singleTenMilliseconds >= MinimumUnitWidth)
                DrawIncrementLines(grid, new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second, (StartDate.Millisecond / 10) * 10), (new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second, (StartDate.Millisecond / 10) * 10) - StartDate).TotalHours * UnitSize, TimeSpan.FromMilliseconds(10), singleTenMilliseconds, SecondsLineBrush);
            else if (singleHundredMilliseconds >= MinimumUnitWidth)
                DrawIncrementLines(grid, new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second, (StartDate.Millisecond / 100) * 100), (new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second, (StartDate.Millisecond / 100) * 100) - StartDate).TotalHours * UnitSize, TimeSpan.FromMilliseconds(100), singleHundredMilliseconds, SecondsLineBrush);
            else if (singleSecond >= MinimumUnitWidth)
                DrawIncrementLines(grid, new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second), (new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, StartDate.Second) - StartDate).TotalHours * UnitSize, TimeSpan.FromMilliseconds(1000), singleSecond, SecondsLineBrush);
            else if (singleHalfMinute >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Second <= 30 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 30) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 0).AddMinutes(1), ((StartDate.Second <= 30 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 30) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 0).AddMinutes(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(0, 0, 30), singleHalfMinute, SecondsLineBrush);
            else if (singleMinute >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Second == 0 ? (new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 0)) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 0).AddMinutes(1), ((StartDate.Second == 0 ? (new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 0)) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, StartDate.Minute, 0).AddMinutes(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(0, 1, 0), singleMinute, MinuteLineBrush);
            else if (singleQuarterAnHour >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Minute > 45 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0).AddHours(1) : StartDate.Minute > 30 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 45, 0) : StartDate.Minute > 15 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 30, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 15, 0), ((StartDate.Minute > 45 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0).AddHours(1) : StartDate.Minute > 30 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 45, 0) : StartDate.Minute > 15 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 30, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 15, 0)) - StartDate).TotalHours * UnitSize, new TimeSpan(0, 15, 0), singleQuarterAnHour, MinuteLineBrush);
            else if (singleHalfAnHour >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Minute <= 30 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 30, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0).AddHours(1), ((StartDate.Minute <= 30 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 30, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0).AddHours(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(0, 30, 0), singleHalfAnHour, MinuteLineBrush);
            else if (singleHour >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Minute == 0 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0).AddHours(1), ((StartDate.Minute == 0 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, StartDate.Hour, 0, 0).AddHours(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(1, 0, 0), singleHour, HourLineBrush);
            else if (singleHalfDay >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Hour <= 12 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 12, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 0, 0, 0).AddDays(1), ((StartDate.Hour <= 12 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 12, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 0, 0, 0).AddDays(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(12, 0, 0), singleHalfDay, HourLineBrush, 0, true);
            else if (singleDay >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Hour == 0 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 0, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 0, 0, 0).AddDays(1), ((StartDate.Hour == 0 ? new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 0, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, StartDate.Day, 0, 0, 0).AddDays(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(1, 0, 0, 0), singleDay, HourLineBrush, 0, true);
            else if (singleWeek >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Day <= 7 ? new DateTime(StartDate.Year, StartDate.Month, 7, 0, 0, 0) : StartDate.Day <= 14 ? new DateTime(StartDate.Year, StartDate.Month, 14, 0, 0, 0) : StartDate.Day <= 21 ? new DateTime(StartDate.Year, StartDate.Month, 21, 0, 0, 0) : StartDate.Day <= 28 ? new DateTime(StartDate.Year, StartDate.Month, 28, 0, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, 1, 0, 0, 0).AddMonths(1), ((StartDate.Day <= 7 ? new DateTime(StartDate.Year, StartDate.Month, 7, 0, 0, 0) : StartDate.Day <= 14 ? new DateTime(StartDate.Year, StartDate.Month, 14, 0, 0, 0) : StartDate.Day <= 21 ? new DateTime(StartDate.Year, StartDate.Month, 21, 0, 0, 0) : StartDate.Day <= 28 ? new DateTime(StartDate.Year, StartDate.Month, 28, 0, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, 1, 0, 0, 0).AddMonths(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(7, 0, 0, 0), singleWeek, DayLineBrush, 1, true);

            else if (singleMonth >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.Day == 1 && StartDate.TimeOfDay == TimeSpan.Zero ? new DateTime(StartDate.Year, StartDate.Month, 1, 0, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, 1, 0, 0, 0).AddMonths(1), ((StartDate.Day == 1 && StartDate.TimeOfDay == TimeSpan.Zero ? new DateTime(StartDate.Year, StartDate.Month, 1, 0, 0, 0) : new DateTime(StartDate.Year, StartDate.Month, 1, 0, 0, 0).AddMonths(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(30, 0, 0, 0), singleMonth, HourLineBrush, 12, true);
            else if (singleYear >= MinimumUnitWidth)
                DrawIncrementLines(grid, StartDate.DayOfYear == 1 && StartDate.TimeOfDay == TimeSpan.Zero ? new DateTime(StartDate.Year, 1, 1, 0, 0, 0) : new DateTime(StartDate.Year, 1, 1, 0, 0, 0).AddYears(1), ((StartDate.DayOfYear == 1 && StartDate.TimeOfDay == TimeSpan.Zero ? new DateTime(StartDate.Year, 1, 1, 0, 0, 0) : new DateTime(StartDate.Year, 1, 1, 0, 0, 0).AddYears(1)) - StartDate).TotalHours * UnitSize, new TimeSpan(365, 0, 0, 0), singleYear, DayLineBrush, 1, true);
        }

        /// <summary>
        /// Метод для малювання основної структури
        /// </summary>
        /// <param name="grid">Графічна сітка куди буде намальована шкала часу.</param>
        /// <param name="firstLineDate">Дата першої лінії</param>
        /// <param name="firstLineDistance">Відстань від ніля до першої лінії</param>
        /// <param name="timeStep">Часова різниця для побудови лінії</param>
        /// <param name="unitSize">Розмір однієї одиниці</param>
        /// <param name="brush">Колір для малювання</param>
        /// <param name="majorEvery">Не використовуєтсья. Означає кожнужу лінію є великою</param>
        /// <param name="d">Бол для захисту на дати</param>
        /// <returns>Чи можна малювати</returns>
        public virtual bool DrawIncrementLines(Canvas grid, DateTime firstLineDate, double firstLineDistance, TimeSpan timeStep, 
                                               double unitSize, Brush brush, int majorEvery = 0, bool d = false)
        {
            // Label format flags read by subclasses: miliseconds for steps of 100 ms or less,
            // seconds for steps up to 30 s; a one-second step sets only seconds, a ten-millisecond
            // step sets both.
            miliseconds = (timeStep.TotalMilliseconds <= 100) ? true : false;
            seconds = (timeStep.TotalSeconds <= 30) ? true : false;

            // date takes precedence in the axis labels; it is set for steps of a week or more and
            // whenever d is passed, which the half-day through year branches of DrawTimeLineGrid
            // do.
            date = (timeStep.TotalDays >= 7 || d) ? true : false;

            // The cursor starts on the first line; curLine counts lines from 1.
            curX = firstLineDistance;
            curDate = firstLineDate;

            curLine = 1;

            // Chooses the slice [minX, maxX) for this call. The first call covers the whole
            // window; later calls cover only what the window exposes beyond drawnFrom or drawnTo,
            // one side per call with the left side checked first. A window inside the drawn range
            // returns false and subclasses draw nothing new. Example: drawn 0..1000 and window
            // 800..1500 give minX 1000, maxX 1500 and drawnTo 1500.
            if (!DrawnOnce)
            {
                maxX = WindowEnd;
                minX = WindowStart;
                DrawnOnce = true;
                drawnFrom = WindowStart;
                drawnTo = WindowEnd;
            }
            else if (WindowStart < drawnFrom)
            {
                maxX = drawnFrom;
                minX = WindowStart;
                drawnFrom = WindowStart;
            }
            else if (WindowEnd > drawnTo)
            {
                maxX = WindowEnd;
                minX = drawnTo;
                drawnTo = WindowEnd;
            }
            else
            {
                return false;
            }

            // Reset so a call that skips nothing leaves k at 0; the axis subclass reads it to
            // place its first label.
            k = 0;            

            // Offsets below zero, which the rounding-down branches produce, are less than one
            // step; the cursor moves one step on, so the first line and its date stay together.
            if (curX < 0)
            {
                curX += unitSize;
                curDate += timeStep;
            }

            // Jumps the cursor forward whole steps to the first line right of minX, so scrolled
            // calls don't loop over lines already drawn; a line exactly on minX is passed over as
            // well. Example: curX 0, minX 1000, unitSize 30 give k = 33 + 1 = 34, curX 1020 and
            // curLine 35.
            if (curX < minX || WindowStart > drawnTo || WindowEnd < drawnFrom)
            {
                k = (int)((minX - curX) / unitSize) + 1;

                curX += unitSize * k;
                // Moves the date by the same k steps as curX, since unitSize is the pixel width of
                // one timeStep.
                curDate += TimeSpan.FromMilliseconds(timeStep.TotalMilliseconds * k);
                curLine = k + 1;
            }

            // true means the cursor and maxX are ready and the subclass should draw from curX up
            // to maxX.
            return true;                        
        }
        /// <summary>
        /// Set by DrawIncrementLines and read by the axis labels; date starts true, so the date
        /// format applies before the first call.
        /// </summary>
        protected bool date = true;
        protected bool seconds;
        protected bool miliseconds;
        /// <summary>
        /// Кількість ліній, пропущених до початку області малювання.
        /// </summary>
        protected int k;

        /// <summary>
        /// Ця функція рахує ширину в пікселах для текста. Так як в наш час монітори не квадратні використовується ця карточка для реального рахунку ширини
        /// </summary>
        /// <param name="text">Послідовність символів яку потрібно виміряти</param>
        /// <param name="fontFamily">Сімейство Шрифтів</param>
        /// <param name="fontStyle">Стиль шрифту</param>
        /// <param name="fontWeight">Жирність шрифту</param>
        /// <param name="fontStretch">Вид шрифту</param>
        /// <param name="fontSize">Розмір шрифта</param>
        /// <returns>Ширина відповідної послідовністі символів в пікселах</returns>
        public static double MeasureTextWidth(string text, FontFamily fontFamily, FontStyle fontStyle, FontWeight fontWeight, FontStretch fontStretch, double fontSize)
        {
            // Builds a FormattedText in the current culture with the given typeface and returns
            // its width in device-independent pixels; the axis uses it to space labels so
            // neighbouring labels don't overlap.
            Typeface typeface = new Typeface(fontFamily, fontStyle, fontWeight, fontStretch);
            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize, //typographicalmeasurements are measured in “device-independent pixels,”
                    //which are 1/96 inches.
                Brushes.Black);
            return formattedText.Width;
        }
    }
}
