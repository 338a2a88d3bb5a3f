/*
 * Builds a calibration certificate PDF from one CalResultInfo and saves it through the ISave
 * dependency service, returning the saved path. CreateCertificate drives everything: it stamps the
 * time, creates the single page, fonts and line heights, then calls the Add methods top to bottom.
 * Each Add method takes the current y, draws below it and returns the y under what it drew, so the
 * call order fixes the page layout. The shared drawing fields are only set inside
 * CreateCertificate, so the Add methods rely on running after that setup. Test mode swaps device
 * lookups for fixed text and "--" cells and leaves out product health.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonComms;
using CommonDevice;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Tables;
using Xamarin.Forms;
using ComplianceInterfaces;
using ComplianceLib.ViewModels.CalAndBump;
using UIBits;

namespace ComplianceLib.Reporter
{
    /// <summary>
    /// Creates a calibration certificate Pdf report for the current device.
    /// </summary>
    /// 
    public class CalCertificateCreator
    {
        /// <summary>
        /// Set once by the constructor and then read by the table, the checks, the bottle list and
        /// the footer.
        /// </summary>
        private ComplianceLib.ViewModels.CalAndBump.CalResultInfo _results = null;

        private PdfGraphics _graphics; //The graphics to draw on the pdf
        private float _lineHeightTitle; //The height of each title line
        private float _lineHeightTable; //The height of each table line
        private float _imageHeight; //The height of the image
        private PdfFont _fontTitle; //The font to use for the titles
        private PdfFont _fontTable; //The font to use for the table
        private PdfFont _fontTableHeader; //The font to use for the table header
        /// <summary>
        /// Client width of the page; used to right-align the date and bottle lines and to start the
        /// second check column at half width.
        /// </summary>
        private float _pageWidth;
        private PdfPage _page; //The page currently being used.
        /// <summary>
        /// Captured once per certificate so the file name timestamp and the printed date come from
        /// the same moment.
        /// </summary>
        private System.DateTime _now;
        /// <summary>
        /// Set by CreateCertificate and read by the later steps to choose placeholder text instead
        /// of device data.
        /// </summary>
        private bool _test;

        public CalCertificateCreator(ComplianceLib.ViewModels.CalAndBump.CalResultInfo results)
        {
            _results = results;
        }

        /// <summary>
        /// Returns whatever path ISave.Save reports for the stored file.
        /// </summary>
        public string CreateCertificate(bool test = false)
        {
            _test = test;
            _now = DateTime.Now;
            string fileName; 
            if (_test)
            {
                // Test certificates use fixed digits in place of a serial number, followed by the
                // timestamp in the yyyy-MM-dd-HHmmss pattern.
                fileName = "12345678" + _now.ToString("yyyy-MM-dd-HHmmss") + ".pdf";
            }
            else
            {
                var snapshot0 = DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
                // The timestamp has one-second resolution, so two certificates for the same serial
                // created within the same second get the same file name.
                fileName = snapshot0.SerialNumber.Setting.ValidatePathString("Invalid") + _now.ToString("yyyy-MM-dd-HHmmss") + ".pdf";
            }

            //Create a new PDF document
            PdfDocument document = new PdfDocument();
            // Every step draws onto this one page through _page and _graphics.
            _page = document.Pages.Add();
            _pageWidth = _page.GetClientSize().Width;
            _graphics = _page.Graphics;
            // One embedded font stream backs all three fonts: 18 point for titles, 12 point for
            // table text and 12 point bold for table headers.
            var fontStream = ImageFactory.Instance.GetImageStream("UIBits.Assets.calibri.ttf");
            _fontTitle = new PdfTrueTypeFont(fontStream, 18);
            _fontTable = new PdfTrueTypeFont(fontStream, 12);
            _fontTableHeader = new PdfTrueTypeFont(fontStream, 12, PdfFontStyle.Bold);

            // The logo sits at the top-left corner, and its drawn height becomes the y where the
            // titles start.
            _imageHeight = AddLogo(0f, 0f);

            // Line heights come from measuring a sample string once; every later step advances y
            // by these values.
            _lineHeightTitle = _fontTitle.MeasureString("WWW").Height;
            _lineHeightTable = _fontTable.MeasureString("WWW").Height;


            float y = AddTitles((_imageHeight));

            // One blank table line separates each block from the next.
            y += _lineHeightTable;

            y = AddCalibrationTable(y);

            y += _lineHeightTable;

            y = AddChecks(y);

            y += _lineHeightTable;
            // AddProductHealth also returns at once in test mode, so this guard and that check
            // agree.
            if(!_test)
            {
                y = AddProductHealth(y);
            }
            // A full title line, not a table line, separates the last block from the footer.
            y += _lineHeightTitle;

            y = AddFooter(y);

            // The document is written to memory and closed before the stream is handed to the
            // platform save service.
            MemoryStream stream = new MemoryStream();
            document.Save(stream);
            document.Close(true);
            string path;
            if (_test)
            {
                // In test mode a fixed folder name is passed where the device's setting name goes
                // otherwise.
                path = DependencyService.Get<ISave>().Save(fileName, "SST4-01", "CalCertificates", stream);
            }
            else
            {
                path = DependencyService.Get<ISave>().Save(fileName, Globals.CurrentDevice.SettingName, "CalCertificates", stream);
            }

            return path;
        }

        private float AddProductHealth(float y)
        {
            if (_test)
            {
                return y;
            }
            // The health provider is pointed at the current device before it is asked for a total.
            Globals.CurrentDevice.HealthProvider.Device = Globals.CurrentDevice;

            // The total is capped at 10 and taken from 10, so a total of 3 prints 7 and a total of
            // 14 prints 0.
            int diffConfigToReal = Globals.CurrentDevice.HealthProvider.GetTotalHealth(true);
            if (diffConfigToReal > 10) diffConfigToReal = 10;
            int productHealth = 10 - diffConfigToReal;
            // The score is inserted into the localized ProductHealthCert format string.
            _graphics.DrawString(string.Format(Language.ResX.AppResources.ProductHealthCert, productHealth), _fontTitle, PdfBrushes.Black, new PointF(0, y));
            y += _lineHeightTitle;

            return y;
        }

        private float AddFooter(float y)
        {
            // Device type 2 puts the Enforcer serial number from the configuration in the footer.
            // Any other type puts the name of the person who carried out the calibration there.
            if (ComplianceData.Globals.DeviceType == 2)
            {
                _graphics.DrawString(Language.ResX.AppResources.Enforcer_Serial_Number, _fontTitle, PdfBrushes.Black, new PointF(0, y));
                y += _lineHeightTitle;
                // If the configuration is not an EnforcerConfig, the conditional access hands
                // DrawString a null string.
                _graphics.DrawString((ComplianceData.Globals.Config as Compliance.Data.EnforcerConfig)?.EnforcerSerialNumber, _fontTitle, PdfBrushes.Black, new PointF(0, y));
                y += _lineHeightTitle;
            }
            else
            {
                _graphics.DrawString(Language.ResX.AppResources.CarriedOutBy, _fontTitle, PdfBrushes.Black, new PointF(0, y));
                y += _lineHeightTitle;
                _graphics.DrawString(_results.CarriedOutBy, _fontTitle, PdfBrushes.Black, new PointF(0, y));
                y += _lineHeightTitle;
            }
            

            return y;
        }

        private float AddChecks(float y)
        {
            // Fresh-air calibrations get no alarm checks, and y comes back unchanged.
            if (_results.IsFreshAirCalibration)
            {
                return y;
            }

            // The result column starts 5% past the width of the vibration check label, and both
            // check columns use this offset.
            float nextCol = _fontTable.MeasureString(Language.ResX.AppResources.VibrationAlarmCheck).Width;
            nextCol *= 1.05f;
            _graphics.DrawString(Language.ResX.AppResources.VisibleAlarmCheck, _fontTable, PdfBrushes.Black, new PointF(0, y));
            // Each result prints Pass in green or Fail in red.
            _graphics.DrawString(_results.VisibleAlarmCheck ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail, _fontTable, _results.VisibleAlarmCheck ? PdfBrushes.Green : PdfBrushes.Red, new PointF(nextCol, y));
            y += _lineHeightTable;
            _graphics.DrawString(Language.ResX.AppResources.AudioAlarmCheck, _fontTable, PdfBrushes.Black, new PointF(0, y));
            _graphics.DrawString(_results.AudioAlarmCheck ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail, _fontTable, _results.AudioAlarmCheck ? PdfBrushes.Green : PdfBrushes.Red, new PointF(nextCol, y));
            y += _lineHeightTable;

            // The second column's results sit at half the page width plus the same offset.
            nextCol += _pageWidth / 2.0f;

            if(_results.ShowVibrationCheck)
            {
                // Stepping back two lines puts the vibration and visual checks beside the visible
                // and audio checks. With or without them, the method returns two table lines below
                // where it started.
                y -= _lineHeightTable;
                y -= _lineHeightTable;
                _graphics.DrawString(Language.ResX.AppResources.VibrationAlarmCheck, _fontTable, PdfBrushes.Black, new PointF(_pageWidth / 2.0f, y));
                _graphics.DrawString(_results.VibrationAlarmCheck ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail, _fontTable, _results.VibrationAlarmCheck ? PdfBrushes.Green : PdfBrushes.Red, new PointF(nextCol, y));
                y += _lineHeightTable;
                _graphics.DrawString(Language.ResX.AppResources.VisualInspection, _fontTable, PdfBrushes.Black, new PointF(_pageWidth / 2.0f, y));
                _graphics.DrawString(_results.VisualInspection ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail, _fontTable, _results.VisualInspection ? PdfBrushes.Green : PdfBrushes.Red, new PointF(nextCol, y));
                y += _lineHeightTable;
            }

            return y;
        }

        /// <summary>
        /// True as soon as any sensor has a Span2 point; the whole table then gets the four Span 2
        /// columns.
        /// </summary>
        private bool ContainsSpan2()
        {
            foreach(var s in _results.Sensors)
            {
                foreach(var rp in s.CalResultPoints)
                {
                    if (rp.CalStep == CalSteps.Span2)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Draws the calibration data title and then a table with one row per sensor. There are
        /// seven columns, or eleven when any sensor has a Span2 point. Each row's cells are added
        /// in exactly the header order, so moving a column means moving its row.Add calls with it.
        /// </summary>
        private float AddCalibrationTable(float y)
        {
            _graphics.DrawString(Language.ResX.AppResources.CalibrationData, _fontTitle, PdfBrushes.Black, new PointF(0, y));
            y += _lineHeightTitle;

            //Create a PDF grid
            PdfLightTable grid = new PdfLightTable();
            grid.Style.DefaultStyle = new PdfCellStyle();
            grid.Style.DefaultStyle.Font = _fontTable;
            grid.Style.HeaderStyle = new PdfCellStyle();
            grid.Style.HeaderStyle.Font = _fontTableHeader;
            grid.Style.ShowHeader = true;
            // TableDirect lets each row be added directly as a string array.
            grid.DataSourceType = PdfLightTableDataSourceType.TableDirect;

            var containsSpan2 = ContainsSpan2();

            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.Sensor));
            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.SpanGas));
            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.ZeroBefore));
            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.ZeroAdjusted));
            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.SpanReading));
            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.SpanAdjusted));
            grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.SpanDeviation));
            if (containsSpan2)
            {
                grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.Span2Gas));
                grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.Span2Reading));
                grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.Span2Adjusted));
                grid.Columns.Add(new PdfColumn(Language.ResX.AppResources.Span2Deviation));
            }

            foreach (var s in _results.Sensors)
            {
                List<string> row = new List<string>();
                row.Add(s.Label);
                // Test rows carry "--" in every column after the label.
                if (_test)
                {
                    while (row.Count < grid.Columns.Count)
                        row.Add("--");
                }
                else
                {
                    // The slot's current sensor configuration formats every reading in the row and
                    // supplies the gas names that SpanGas matches.
                    var current = CommonDevice.SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, s.Sensor);
                    // The first Span1 point is the span point; it feeds the span gas, reading,
                    // adjusted and deviation cells.
                    var rp1 = s.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Span1);
                    if (rp1 == null)
                    {
                        row.Add("--");
                    }
                    else
                    {
                        row.Add(SpanGas(rp1, current));
                    }
                    // The first point that is either Zero or FreshAir supplies both zero cells; a
                    // skipped zero shows "--" in both, like a missing one.
                    var rpz = s.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Zero || f.CalStep == CalSteps.FreshAir);
                    if (rpz == null)
                    {
                        row.Add("--");
                        row.Add("--");
                    }
                    else if (rpz.Skipped)
                    {
                        row.Add("--");
                        row.Add("--");
                    }
                    else
                    {
                        row.Add(current.ValueToString(rpz.PreCalValue));
                        row.Add(current.ValueToString(rpz.Value));
                    }
                    // Without a Span1 point the span reading, adjusted and deviation cells all
                    // show "--".
                    if (rp1 == null)
                    {
                        row.Add("--");
                        row.Add("--");
                        row.Add("--");
                    }
                    else
                    {
                        row.Add(current.ValueToString(rp1.PreCalValue));
                        row.Add(current.ValueToString(rp1.Value));
                        string v = "";
                        // A zero pre-calibration reading shows "--" instead of dividing by zero.
                        if (current.ValueToDouble(rp1.PreCalValue, out v) == 0.0)
                        {
                            row.Add("--");
                        }
                        else
                        {
                            // Deviation is the adjustment as a percentage of the pre-calibration
                            // reading. For example, pre 50.0 and adjusted 52.0 give (52 - 50) *
                            // 100 / 50 = 4.0.
                            var dev = (double)(current.ValueToDouble(rp1.Value, out v) - current.ValueToDouble(rp1.PreCalValue, out v)) * 100 / current.ValueToDouble(rp1.PreCalValue, out v);
                            // If the arithmetic yields NaN, the cell shows "--" instead of a
                            // number.
                            if(double.IsNaN(dev))
                            {
                                row.Add("--");
                            }
                            else
                            {
                                row.Add(dev.ToString("F1"));
                            }
                        }
                    }

                    // Span 2 cells are added only when the columns exist, so every row keeps the
                    // same cell count as the header whether or not this sensor has a Span2 point.
                    if (containsSpan2)
                    {
                        var rp2 = s.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Span2);
                        if (rp2 == null)
                        {
                            row.Add("--");
                            row.Add("--");
                            row.Add("--");
                            row.Add("--");
                        }
                        else
                        {
                            row.Add(SpanGas(rp2, current));
                            row.Add(current.ValueToString(rp2.PreCalValue));
                            row.Add(current.ValueToString(rp2.Value));
                            string v = "";
                            if (current.ValueToDouble(rp2.PreCalValue, out v) == 0.0)
                            {
                                row.Add("--");
                            }
                            else
                            {
                                // Same rule as span 1: the change from the pre-calibration reading
                                // as a percentage of it, e.g. pre 48.0, adjusted 50.0 gives 4.2.
                                var dev = (double)(current.ValueToDouble(rp2.Value, out v) - current.ValueToDouble(rp2.PreCalValue, out v)) * 100 / current.ValueToDouble(rp2.PreCalValue, out v);
                                if (double.IsNaN(dev))
                                {
                                    row.Add("--");
                                }
                                else
                                {
                                    row.Add(dev.ToString("F1"));
                                }
                            }
                        }
                    }

                }
                // The row array's length equals the column count in both test and normal paths.
                grid.Rows.Add(row.ToArray());
            }
            // The table is drawn at the current y, and the bottom of its drawn bounds becomes the
            // next y.
            float newY = grid.Draw(_page, new PointF(0, y)).Bounds.Bottom;
            
            return newY;

        }

        /// <summary>
        /// The concentration of the sensor's gas in the bottle the point used, or "--" when the
        /// bottle is unknown or holds no such gas.
        /// </summary>
        private string SpanGas(CalResultPoint rp, SensorConfig current)
        {
            // The first gas in the bottle whose name matches the sensor definition's gas, the
            // sensor's gas name or the gas formula is used.
            var gas = rp.Bottle?.Gasses?.FirstOrDefault(f => f.GasName == current.SensorDefinition?.Gas || f.GasName == current.GasName || f.GasName == current.Gas?.Formula);
            // The concentration is converted to the sensor's value form so that it is formatted
            // the same way as the readings.
            return gas == null ? "--" : current.ValueToString(current.DoubleToValue(gas.Concentration));
        }

        /// <summary>
        /// Adds the logo at coordinates.
        /// </summary>
        /// <returns>Height of added image</returns>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        private float AddLogo(float x, float y)
        {
            PdfBitmap testImage = new PdfBitmap(ImageFactory.Instance.GetImageStream("UIBits.Assets.logo_black.png"));

            float clientWidth = _page.Graphics.ClientSize.Width;
            float clientHeight = _page.Graphics.ClientSize.Height;
            float imageWidth = testImage.Width;
            float imageHeight = testImage.Height;
            // An image wider than the page is drawn at half the page width, with its height
            // divided by the same factor. For example, 1200 wide on a 600 page gives ratio 4,
            // width 300 and a quarter of the height.
            if (imageWidth > clientWidth)
            {
                float ratio = imageWidth / clientWidth;
                ratio *= 2;
                imageWidth = clientWidth / 2;
                imageHeight /= ratio;
            }
            // A result still taller than the page is then capped at page height, and its width is
            // scaled down by the same ratio to keep the aspect.
            if (imageHeight > clientHeight)
            {
                //Find that ratio
                float ratio = imageHeight / clientHeight;
                imageHeight = clientHeight;
                imageWidth /= ratio;
            }
            _graphics.DrawImage(testImage, x, y, imageWidth, imageHeight);
            return imageHeight;

        }

        /// <summary>
        /// Device name and serial go on two lines at the left, and the date goes right-aligned on
        /// the first line. The bottle list starts on the second line. The returned y is the lower
        /// of the bottle list's end and two title lines.
        /// </summary>
        private float AddTitles(float y)
        {
            // Two lines down
            if(!_test)
            {
                var snapshot0 = DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
                _graphics.DrawString(Globals.CurrentDevice.Name, _fontTitle, PdfBrushes.Black, new PointF(0, y));
                _graphics.DrawString(snapshot0.SerialNumber.Setting, _fontTitle, PdfBrushes.Black, new PointF(0, y + _lineHeightTitle));
            }
            else
            {

                _graphics.DrawString("Test NH₃ O₂", _fontTitle, PdfBrushes.Black, new PointF(0, y));
                _graphics.DrawString("12345678", _fontTitle, PdfBrushes.Black, new PointF(0, y + _lineHeightTitle));
            }

            float xPos = _pageWidth / 3.0f;

            // The date is printed as day, full month name and year, then right-aligned by its
            // measured width.
            string info = _now.ToString("dd MMMM yyyy");
            float xOffset = _fontTitle.MeasureString(info).Width;
            _graphics.DrawString(info, _fontTitle, PdfBrushes.Black, new PointF(_pageWidth - xOffset, y));
            float newY = AddBottleData(xPos, y + _lineHeightTitle);
            // With no bottles, AddBottleData returns one line below y. The minimum of two lines
            // keeps the serial number line from being overlapped.
            if (newY < y + 2 * _lineHeightTitle)
            {
                return y + 2 * _lineHeightTitle;
            }
            else
            {
                return newY;
            }
        }

        /// <summary>
        /// Collects each distinct bottle used by any calibration point, in first-seen order, and
        /// prints one line per bottle with its lot number and precision.
        /// </summary>
        private float AddBottleData(float x, float y)
        {
            List <Compliance.Data.GasBottle> bottles = new List<Compliance.Data.GasBottle>();
            foreach (var s in _results.Sensors)
            {
                foreach (var rp in s.CalResultPoints)
                {
                    if (rp.Bottle != null)
                    {
                        // Bottles count as duplicates when both Name and LotNumber match, so the
                        // same bottle used by several sensors is listed once.
                        if (bottles.FirstOrDefault(f => f.Name == rp.Bottle.Name && f.LotNumber == rp.Bottle.LotNumber) == null)
                        {
                            bottles.Add(rp.Bottle);
                        }
                    }
                }
            }

            // The widest bottle label plus the width of a padded sample percentage sets a shared
            // left edge. Every label starts there, and the precision text ends at the page edge.
            float xOffset = 0;
            foreach (var b in bottles)
            {
                string bottle = Language.ResX.AppResources.GasBottle + " " + Language.ResX.AppResources.LotNumber + " " + b.LotNumber;
                var size = _fontTitle.MeasureString(bottle).Width;
                xOffset = (size > xOffset) ? size : xOffset;
            }
            xOffset += _fontTitle.MeasureString("    9%").Width;

            foreach (var b in bottles)
            {
                string bottle = Language.ResX.AppResources.GasBottle + " " + Language.ResX.AppResources.LotNumber + " " + b.LotNumber;
                _page.Graphics.DrawString(bottle, _fontTitle, PdfBrushes.Black, new PointF(_pageWidth - xOffset, y));
                bottle = b.Precision.ToString() + "%";
                var size = _fontTitle.MeasureString(bottle).Width;
                // Precision is right-aligned by its own measured width, so values of differing
                // length share a right edge.
                _graphics.DrawString(bottle, _fontTitle, PdfBrushes.Black, new PointF(_pageWidth - size, y));

                // Each bottle takes one title line, and the y after the last bottle is returned to
                // AddTitles.
                y += _lineHeightTitle;
            }
            return y;
        }

    }
}
