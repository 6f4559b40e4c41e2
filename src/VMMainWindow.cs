/*
 * Backs the main window of a barcode generator. The user picks a symbology, font, size, unit and
 * rotation, and types data and a title. Each of those setters calls RefreshBarCode, which sizes a
 * GDI+ bitmap from the screen DPI, draws the title and the BarcodeLib output on it, rotates it and
 * hands a WPF BitmapSource to the view. The last good render is kept in two fields that the copy
 * and save commands read. Sizes are stored in the chosen unit, but the size commands step and
 * clamp them in inches, converting both ways through ChangeUnit.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BarcodeLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using BCG.WPF.ViewModels.Base;
using System.Runtime.InteropServices;

namespace BCG.WPF.ViewModels
{
    /// <summary>
    /// Exposes bindable properties and RelayCommands, and keeps all state in private fields; each
    /// setter announces its change with RaisePropertyChanged, naming the property through a lambda.
    /// </summary>
    public class VMMainWindow : VMBase
    {
        private const string DefaultFontName = "Arial";
        private const int DefaultFontSize = 8;
        /// <summary>
        /// Blank border around the picture, turned into pixels with the averaged screen DPI; at 96
        /// DPI it is (int)(0.1 * 96) = 9 pixels.
        /// </summary>
        private const double MarginInches = 0.1;
        /// <summary>
        /// Gap in pixels between the measured title height and the top of the barcode.
        /// </summary>
        private const int TextMarginPixels = 2;
        private const TYPE DefaultBcType = TYPE.CODE128;
        private const SizeUnitEnum DefaultSizeUnit = SizeUnitEnum.inches;
        /// <summary>
        /// Default size in DefaultSizeUnit, so 4 by 2 inches gives 384 by 192 pixels at 96 DPI.
        /// </summary>
        private const double DefaultImageWidth = 4;
        private const double DefaultImageHeight = 2;
        /// <summary>
        /// These limits and the step below are in inches whatever unit is shown, because the size
        /// commands convert the current size to inches before comparing.
        /// </summary>
        private const double MinWidthInches = 0.5;
        private const double MaxWidthInches = 12;
        private const double MinHeightInches = 0.5;
        private const double MaxHeightInches = 10;
        private const double SizeButtonIncrementInches = 0.5;

        #region private fields
        string _bcData;
        string _bcTitle;
        string _bcEncodingError;
        List<Tuple<string, TYPE>> _bcTypeList;
        /// <summary>
        /// Sample data and title per symbology; the BcType setter looks entries up here with First,
        /// so each type offered in _bcTypeList needs an entry.
        /// </summary>
        List<Tuple<TYPE, Tuple<string, string>>> _bcSampleList;
        /// <summary>
        /// Sample for the current type, filled by the BcType setter and copied into BcData and
        /// BcTitle by TrySample.
        /// </summary>
        string _sampleData;
        string _sampleTitle;
        Tuple<string, TYPE> _bcType;
        List<string> _fontNameList;
        string _fontName;
        List<int> _fontSizeList;
        int _fontSize;
        List<SizeUnitEnum> _sizeUnitList;
        SizeUnitEnum _sizeUnit;
        double _imageWidth;
        double _imageHeight;
        List<int> _rotationList;
        int _rotation;
        ImageSource _bcImage;
        RelayCommand _cmdWidthDecrease;
        RelayCommand _cmdWidthIncrease;
        RelayCommand _cmdHeightDecrease;
        RelayCommand _cmdHeightIncrease;
        RelayCommand _cmdCopyImage;
        RelayCommand _cmdSaveImage;
        RelayCommand _cmdTrySample;
        RelayCommand _cmdClear;
        /// <summary>
        /// Result of the last successful render: the WPF source goes to the clipboard and the GDI+
        /// bitmap is written to files. RefreshBarCode disposes and clears both before each attempt,
        /// and the bitmap stays owned here until then.
        /// </summary>
        BitmapSource _finalBitmapSource;
        Bitmap _finalBitmap;
        /// <summary>
        /// Read only by the ImageWidth and ImageHeight setters, which skip RefreshBarCode while it
        /// is true, so a caller can change both sizes and render once.
        /// </summary>
        bool _multipleChanges = false;
        /// <summary>
        /// Starts true, so the data is printed as text under the bars by default.
        /// </summary>
        bool _showDataAsText = true;
        #endregion

        /// <summary>
        /// Frees the GDI bitmap handle made by Bitmap.GetHbitmap in RefreshBarCode; each render
        /// creates one such handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// With a zero window handle GetDC returns the device context of the whole screen;
        /// GetScreenDPI gives it back with ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// Units offered for the size fields; the values start at 1, so the zero value of an unset
        /// field matches neither member.
        /// </summary>
        public enum SizeUnitEnum
        {
            inches = 1,
            cm = 2
        }

        /// <summary>
        /// Multipliers keyed by (from, to) unit. ChangeUnit multiplies both sides by the factor, so
        /// 4 inches becomes 10.16 cm, and 10.16 cm becomes 4 inches after rounding.
        /// </summary>
        public Dictionary<Tuple<SizeUnitEnum, SizeUnitEnum>, double> UnitConversion = new Dictionary<Tuple<SizeUnitEnum, SizeUnitEnum>, double>()
        {
            { new Tuple<SizeUnitEnum, SizeUnitEnum> (SizeUnitEnum.inches, SizeUnitEnum.cm),     2.54},
            { new Tuple<SizeUnitEnum, SizeUnitEnum> (SizeUnitEnum.cm, SizeUnitEnum.inches),    0.39370078740157477}
        };


        /// <summary>
        /// Fills the option lists before any selection, because the BcType setter reads
        /// BcSampleList and the defaults are picked from the lists. Each selection setter calls
        /// RefreshBarCode, which only clears the image while BcData is still null.
        /// </summary>
        public VMMainWindow()
            : base()
        {
            // Names of the installed font families as GDI+ sees them, so a picked name can be used
            // to build a Font.
            FontNameList = System.Drawing.FontFamily.Families.Select(x => x.Name).ToList();
            FontSizeList = new List<int> { 6, 8, 10, 12, 14, 16, 18, 20, 24, 26, 28, 30 };
            BcTypeList = new List<Tuple<string, TYPE>>
            {
                new Tuple<string, TYPE>("Bookland", TYPE.BOOKLAND),
                new Tuple<string, TYPE>("Codabar", TYPE.Codabar),
                new Tuple<string, TYPE>("Code 11", TYPE.CODE11),
                new Tuple<string, TYPE>("Code 128", TYPE.CODE128),
                new Tuple<string, TYPE>("Code 128 A", TYPE.CODE128A),
                new Tuple<string, TYPE>("Code 128 B", TYPE.CODE128B),
                new Tuple<string, TYPE>("Code 128 C", TYPE.CODE128C),
                new Tuple<string, TYPE>("Code 39", TYPE.CODE39),
                new Tuple<string, TYPE>("Code 39 Extended", TYPE.CODE39Extended),
                new Tuple<string, TYPE>("Code 93", TYPE.CODE93),
                new Tuple<string, TYPE>("EAN 13", TYPE.EAN13),
                new Tuple<string, TYPE>("EAN 8", TYPE.EAN8),
                new Tuple<string, TYPE>("FIM", TYPE.FIM),
                new Tuple<string, TYPE>("Industrial 2 of 5", TYPE.Industrial2of5),
                new Tuple<string, TYPE>("Interleaved 2 o 5", TYPE.Interleaved2of5),
                new Tuple<string, TYPE>("ISBN", TYPE.ISBN),
                new Tuple<string, TYPE>("ITF 14", TYPE.ITF14),
                new Tuple<string, TYPE>("JAN 13", TYPE.JAN13),
                new Tuple<string, TYPE>("LOGMARS", TYPE.LOGMARS),
                new Tuple<string, TYPE>("Modified Plessey", TYPE.Modified_Plessey),
                new Tuple<string, TYPE>("MSI 2 Mod 10", TYPE.MSI_2Mod10),
                new Tuple<string, TYPE>("MSI Mod 10", TYPE.MSI_Mod10),
                new Tuple<string, TYPE>("MSI Mod 11", TYPE.MSI_Mod11),
                new Tuple<string, TYPE>("MSI Mod 11 Mod 10", TYPE.MSI_Mod11_Mod10),
                new Tuple<string, TYPE>("PHARMACODE", TYPE.PHARMACODE),
                new Tuple<string, TYPE>("PostNet", TYPE.PostNet),
                new Tuple<string, TYPE>("Standard 2 of 5", TYPE.Standard2of5),
                new Tuple<string, TYPE>("TELEPEN", TYPE.TELEPEN),
                new Tuple<string, TYPE>("UCC 12", TYPE.UCC12),
                new Tuple<string, TYPE>("UCC 13", TYPE.UCC13),
                new Tuple<string, TYPE>("Supplemental 2 digit", TYPE.UPC_SUPPLEMENTAL_2DIGIT),
                new Tuple<string, TYPE>("Supplemental 5 digit", TYPE.UPC_SUPPLEMENTAL_5DIGIT),
                new Tuple<string, TYPE>("UPC A", TYPE.UPCA),
                new Tuple<string, TYPE>("UPC E", TYPE.UPCE),
                new Tuple<string, TYPE>("USD 8", TYPE.USD8)
            };
            // Holds one entry for each symbology in BcTypeList, in the same order; the BcType
            // setter throws if a selected type has none.
            BcSampleList = new List<Tuple<TYPE, Tuple<string, string>>>
            {
                new Tuple<TYPE, Tuple<string, string>>(TYPE.BOOKLAND, new Tuple<string, string>("9781234569874", "Book X")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.Codabar, new Tuple<string, string>("A1234A", "Medicine")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE11, new Tuple<string, string>("12345-67890", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE128, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE128A, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE128B, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE128C, new Tuple<string, string>("12345678901234", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE39, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE39Extended, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.CODE93, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.EAN13, new Tuple<string, string>("5012345678900", "Product code")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.EAN8, new Tuple<string, string>("20123451", "Product code")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.FIM, new Tuple<string, string>("B", "Face B")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.Industrial2of5, new Tuple<string, string>("1234567890", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.Interleaved2of5, new Tuple<string, string>("1234567890", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.ISBN, new Tuple<string, string>("0618640150", "The Lord of the Rings")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.ITF14, new Tuple<string, string>("01234567890123", "Shipping container 1")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.JAN13, new Tuple<string, string>("4901234567894", "Japanese product")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.LOGMARS, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.Modified_Plessey, new Tuple<string, string>("12345678901234", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.MSI_2Mod10, new Tuple<string, string>("12345678", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.MSI_Mod10, new Tuple<string, string>("12345678", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.MSI_Mod11, new Tuple<string, string>("12345678", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.MSI_Mod11_Mod10, new Tuple<string, string>("12345678", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.PHARMACODE, new Tuple<string, string>("131070", "Product code")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.PostNet, new Tuple<string, string>("12345678901", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.Standard2of5, new Tuple<string, string>("1234567890", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.TELEPEN, new Tuple<string, string>("ABCDEFG1234567", "Alphanumeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.UCC12, new Tuple<string, string>("123456789012", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.UCC13, new Tuple<string, string>("1234567890123", "Numeric data")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.UPC_SUPPLEMENTAL_2DIGIT, new Tuple<string, string>("12", "Batch number")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.UPC_SUPPLEMENTAL_5DIGIT, new Tuple<string, string>("12345", "Batch number")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.UPCA, new Tuple<string, string>("012345678905", "Product code")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.UPCE, new Tuple<string, string>("127890", "Product code")),
                new Tuple<TYPE, Tuple<string, string>>(TYPE.USD8, new Tuple<string, string>("123456-7890", "Comm. equipment"))
            };
            // Built from the enum; ChangeUnit finds a factor only for unit pairs listed in
            // UnitConversion.
            SizeUnitList = Enum.GetValues(typeof(SizeUnitEnum)).Cast<SizeUnitEnum>().ToList();
            RotationList = new List<int> { 0, 90, 180, 270 };

            // default values
            if (FontNameList.Any(x => x == DefaultFontName))
                FontName = DefaultFontName;
            FontSize = DefaultFontSize;
            BcType = BcTypeList.FirstOrDefault(x => x.Item2 == DefaultBcType);
            // The SizeUnit setter converts the current width and height, still 0 here, from the
            // unset zero unit. No factor matches, the result is 0, and the next two lines set the
            // real size.
            SizeUnit = SizeUnitList.First(x => x == DefaultSizeUnit);
            ImageWidth = DefaultImageWidth;
            ImageHeight = DefaultImageHeight;
            // Rotation 0, the first list entry, leaves the bitmap unrotated.
            Rotation = RotationList.First();
        }

        /// <summary>
        /// Override of the base hook; it does nothing in this view model.
        /// </summary>
        public override void ParametersLoaded()
        {
        }

        #region public properties
        /// <summary>
        /// Each change re-renders; blank or whitespace data clears the image and the error instead
        /// of encoding.
        /// </summary>
        public string BcData
        {
            get { return _bcData; }
            set
            {
                _bcData = value;
                RaisePropertyChanged(() => BcData);
                RefreshBarCode();
            }
        }
        /// <summary>
        /// Changing the title re-renders, since the title height moves the barcode down.
        /// </summary>
        public string BcTitle
        {
            get { return _bcTitle; }
            set
            {
                _bcTitle = value;
                RaisePropertyChanged(() => BcTitle);
                RefreshBarCode();
            }
        }
        /// <summary>
        /// Empty after a successful or blank render; otherwise it holds the message from the
        /// encoder or from GDI+.
        /// </summary>
        public string BcEncodingError
        {
            get { return _bcEncodingError; }
            set
            {
                _bcEncodingError = value;
                RaisePropertyChanged(() => BcEncodingError);
            }
        }
        public List<Tuple<string, TYPE>> BcTypeList
        {
            get { return _bcTypeList; }
            set
            {
                _bcTypeList = value;
                RaisePropertyChanged(() => BcTypeList);
            }
        }
        public List<Tuple<TYPE, Tuple<string, string>>> BcSampleList
        {
            get { return _bcSampleList; }
            set
            {
                _bcSampleList = value;
                RaisePropertyChanged(() => BcSampleList);
            }
        }

        public string SampleData
        {
            get { return _sampleData; }
            set
            {
                _sampleData = value;
                RaisePropertyChanged(() => SampleData);
            }
        }
        public string SampleTitle
        {
            get { return _sampleTitle; }
            set
            {
                _sampleTitle = value;
                RaisePropertyChanged(() => SampleTitle);
            }
        }
        /// <summary>
        /// Selecting a type also loads its sample into SampleData and SampleTitle without touching
        /// BcData, then re-renders. Assigning null, or a type missing from BcSampleList, throws.
        /// </summary>
        public Tuple<string, TYPE> BcType
        {
            get { return _bcType; }
            set
            {
                _bcType = value;
                RaisePropertyChanged(() => BcType);
                Tuple<string, string> sample = BcSampleList.First(x => x.Item1 == _bcType.Item2).Item2;
                SampleData = sample.Item1;
                SampleTitle = sample.Item2;
                RefreshBarCode();
            }
        }
        public List<string> FontNameList
        {
            get { return _fontNameList; }
            set
            {
                _fontNameList = value;
                RaisePropertyChanged(() => FontNameList);
            }
        }
        public string FontName
        {
            get { return _fontName; }
            set
            {
                _fontName = value;
                RaisePropertyChanged(() => FontName);
                RefreshBarCode();
            }
        }
        public List<int> FontSizeList
        {
            get { return _fontSizeList; }
            set
            {
                _fontSizeList = value;
                RaisePropertyChanged(() => FontSizeList);
            }
        }
        /// <summary>
        /// Size in points, used for both the title and the label under the bars.
        /// </summary>
        public int FontSize
        {
            get { return _fontSize; }
            set
            {
                _fontSize = value;
                RaisePropertyChanged(() => FontSize);
                RefreshBarCode();
            }
        }
        public List<SizeUnitEnum> SizeUnitList
        {
            get { return _sizeUnitList; }
            set
            {
                _sizeUnitList = value;
                RaisePropertyChanged(() => SizeUnitList);
            }
        }
        /// <summary>
        /// Converts the current width and height into the new unit before storing it, so the
        /// physical size stays the same: 4 x 2 inches becomes 10.16 x 5.08 cm. _multipleChanges
        /// keeps the two size setters from rendering, and the single RefreshBarCode at the end
        /// draws with both new values.
        /// </summary>
        public SizeUnitEnum SizeUnit
        {
            get { return _sizeUnit; }
            set
            {
                // Read before _sizeUnit changes, because ChangeUnit needs the old unit as its
                // source.
                Tuple<double, double> originalSize = new Tuple<double, double>(ImageWidth, ImageHeight);
                var convertedSize = ChangeUnit(_sizeUnit, value, originalSize);
                _sizeUnit = value;
                RaisePropertyChanged(() => SizeUnit);
                _multipleChanges = true;
                ImageWidth = Math.Round(convertedSize.Item1, 2);
                ImageHeight = Math.Round(convertedSize.Item2, 2);
                _multipleChanges = false;
                RefreshBarCode();
            }
        }
        /// <summary>
        /// Stored in the current SizeUnit and rendered unless _multipleChanges is set; the setter
        /// checks no range, since the limits apply only in the size commands.
        /// </summary>
        public double ImageWidth
        {
            get { return _imageWidth; }
            set
            {
                _imageWidth = value;
                RaisePropertyChanged(() => ImageWidth);
                if (!_multipleChanges)
                    RefreshBarCode();
            }
        }
        /// <summary>
        /// Same rules as ImageWidth, for the vertical size.
        /// </summary>
        public double ImageHeight
        {
            get { return _imageHeight; }
            set
            {
                _imageHeight = value;
                RaisePropertyChanged(() => ImageHeight);
                if (!_multipleChanges)
                    RefreshBarCode();

            }
        }
        public bool ShowDataAsText
        {
            get { return _showDataAsText; }
            set
            {
                _showDataAsText = value;
                RaisePropertyChanged(() => ShowDataAsText);
                RefreshBarCode();
            }
        }

        public List<int> RotationList
        {
            get { return _rotationList; }
            set
            {
                _rotationList = value;
                RaisePropertyChanged(() => RotationList);
            }
        }
        /// <summary>
        /// Angle in degrees; RefreshBarCode handles 90, 180 and 270, and any other value draws
        /// unrotated.
        /// </summary>
        public int Rotation
        {
            get { return _rotation; }
            set
            {
                _rotation = value;
                RaisePropertyChanged(() => Rotation);
                RefreshBarCode();
            }
        }
        /// <summary>
        /// Null means there is nothing to copy or save; CanCopyOrSaveImage tests it.
        /// </summary>
        public ImageSource BcImage
        {
            get { return _bcImage; }
            set
            {
                _bcImage = value;
                RaisePropertyChanged(() => BcImage);
            }
        }
        /// <summary>
        /// Each command is created on first read and cached; its can-execute delegate decides
        /// whether the bound control is enabled.
        /// </summary>
        public RelayCommand CmdWidthDecrease
        {
            get { return _cmdWidthDecrease ?? (_cmdWidthDecrease = new RelayCommand(WidthDecrease, () => WidthCanDecrease())); }
        }
        public RelayCommand CmdWidthIncrease
        {
            get { return _cmdWidthIncrease ?? (_cmdWidthIncrease = new RelayCommand(WidthIncrease, () => WidthCanIncrease())); }
        }
        public RelayCommand CmdHeightDecrease
        {
            get { return _cmdHeightDecrease ?? (_cmdHeightDecrease = new RelayCommand(HeightDecrease, () => HeightCanDecrease())); }
        }
        public RelayCommand CmdHeightIncrease
        {
            get { return _cmdHeightIncrease ?? (_cmdHeightIncrease = new RelayCommand(HeightIncrease, () => HeightCanIncrease())); }
        }
        public RelayCommand CmdCopyImage
        {
            get { return _cmdCopyImage ?? (_cmdCopyImage = new RelayCommand(CopyImage, () => CanCopyOrSaveImage())); }
        }
        public RelayCommand CmdSaveImage
        {
            get { return _cmdSaveImage ?? (_cmdSaveImage = new RelayCommand(SaveImage, () => CanCopyOrSaveImage())); }
        }
        public RelayCommand CmdTrySample
        {
            // Created without a can-execute delegate, so it is always enabled.
            get { return _cmdTrySample ?? (_cmdTrySample = new RelayCommand(TrySample)); }
        }
        public RelayCommand CmdClear
        {
            get { return _cmdClear ?? (_cmdClear = new RelayCommand(Clear, () => CanClear())); }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Renders the whole picture from the current properties. It works out the pixel size from
        /// the size and screen DPI, paints a white background, draws the title at the top and the
        /// BarcodeLib image centered under it, then rotates and converts to a BitmapSource. Each
        /// failure sets BcEncodingError and clears BcImage, so the view never shows a picture that
        /// does not match the settings.
        /// </summary>
        private void RefreshBarCode()
        {
            // The old image is disposed and dropped first, so a failed attempt never leaves an
            // outdated picture for copy or save.
            _finalBitmapSource = null;
            _finalBitmap?.Dispose();
            _finalBitmap = null;

            if (string.IsNullOrWhiteSpace(_bcData))
            {
                BcEncodingError = string.Empty;
                BcImage = null;
            }
            else
            {
                try
                {
                    // Pixels are computed from the screen DPI: at 96 DPI, 4 x 2 inches gives 384 x
                    // 192 pixels.
                    var screenDPI = GetScreenDPI();
                    var sizes = ConvertToPixels(SizeUnit, new Tuple<double, double>(ImageWidth, ImageHeight), screenDPI);
                    // Not in a using block: on success it becomes _finalBitmap and lives until the
                    // next refresh.
                    Bitmap bitmap = new Bitmap(sizes.Item1, sizes.Item2);

                    // The same font draws the title and the label printed under the bars.
                    using (Font font = new Font(FontName, FontSize))
                    using (Graphics gfx = Graphics.FromImage(bitmap))
                    {
                        // A new Bitmap starts transparent, so it is filled white to match the
                        // barcode background.
                        gfx.FillRectangle(System.Drawing.Brushes.White, 0, 0, bitmap.Width, bitmap.Height);
                        int margin = ConvertInchesToPixels(MarginInches, screenDPI);
                        SizeF titleMeasured = SizeF.Empty;
                        if (!string.IsNullOrWhiteSpace(BcTitle))
                            titleMeasured = gfx.MeasureString(BcTitle, font);
                        // Top edge of the barcode: below the title when there is one, otherwise
                        // just the margin. At 96 DPI with a 14.5-pixel title, top is (int)(14.5 +
                        // 2 + 9) = 25.
                        int top = (int)(titleMeasured.Height > 0 ? titleMeasured.Height + TextMarginPixels + margin : margin);

                        BarcodeLib.Barcode barcode = new BarcodeLib.Barcode();
                        Image img = null;
                        try
                        {
                            barcode.IncludeLabel = ShowDataAsText;
                            barcode.LabelFont = font;
                            // The encoder gets the space left inside the margins: 384 - 18 = 366
                            // wide and 192 - 25 - 9 = 158 high. Any exception from Encode ends the
                            // render with its message in BcEncodingError and no image.
                            img = barcode.Encode(BcType.Item2, BcData, System.Drawing.Color.Black, System.Drawing.Color.White, bitmap.Width - margin * 2, bitmap.Height - top - margin);
                        }
                        catch (Exception ex)
                        {
                            BcEncodingError = string.Format("Error while generating barcode: {0}", ex.Message);
                            BcImage = null;
                            // Returning inside the using blocks still disposes the font and the
                            // Graphics.
                            return;
                        }

                        // Centered horizontally with integer halves: a 384-pixel canvas and a
                        // 366-pixel barcode give left = 192 - 183 = 9.
                        int left = bitmap.Width / 2 - img.Width / 2;
                        gfx.DrawImage(img,  new System.Drawing.Point(left, top));
                        // The encoder's image has already been drawn onto the canvas, so it is
                        // freed here.
                        img.Dispose();
                        // Width stays 0 when the title was blank and never measured, so no title
                        // is drawn.
                        if (titleMeasured.Width > 0)
                        {
                            // The title is centered and drawn inside the top margin, above the
                            // barcode area set aside by top.
                            float currentX = bitmap.Width / 2 - titleMeasured.Width / 2;
                            int currentY = margin;
                            gfx.DrawString(BcTitle, font, System.Drawing.Brushes.Black, currentX, currentY);
                        }
                    }

                    // Rotation comes after drawing, so the title and bars turn together. 90 and
                    // 270 swap the bitmap's width and height, so 384 x 192 becomes 192 x 384.
                    switch (Rotation)
                    {
                        case 90:
                            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            break;
                        case 180:
                            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            break;
                        case 270:
                            bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            break;
                    }

                    BitmapSource bitmapSource = null;
                    IntPtr hBitmap = IntPtr.Zero;
                    try
                    {
                        // GetHbitmap creates a GDI handle that WPF wraps into a BitmapSource; the
                        // finally block deletes that handle on both paths.
                        hBitmap = bitmap.GetHbitmap();
                        bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));
                    }
                    catch (Exception ex)
                    {
                        BcEncodingError = ex.Message;
                        BcImage = null;
                        _finalBitmapSource = null;
                        return;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }

                    // On success the error is cleared, and both forms of the image are kept for
                    // copy and save.
                    BcEncodingError = string.Empty;
                    BcImage = bitmapSource;
                    _finalBitmapSource = bitmapSource;
                    _finalBitmap = bitmap;
                }
                catch (Exception ex)
                {
                    // Catches failures outside encoding and conversion, such as a zero pixel size,
                    // which the Bitmap constructor rejects.
                    BcEncodingError = string.Format("General error: {0}", ex.Message);
                    BcImage = null;
                }
            }            
        }

        /// <summary>
        /// Converts a width and height pair between units by multiplying both by the UnitConversion
        /// factor and rounding to two decimals; equal units return the same tuple. A pair missing
        /// from UnitConversion yields the default entry, whose factor 0 turns both sizes to 0.
        /// </summary>
        private Tuple<double, double> ChangeUnit(SizeUnitEnum sourceUnit, SizeUnitEnum targetUnit, Tuple<double, double> originalSize)
        {
            if (sourceUnit == targetUnit)
                return originalSize;

            var conversion = UnitConversion.FirstOrDefault(x => x.Key.Item1 == sourceUnit && x.Key.Item2 == targetUnit);
            return new Tuple<double, double>(Math.Round(originalSize.Item1 * conversion.Value, 2), Math.Round(originalSize.Item2 * conversion.Value, 2));
        }

        /// <summary>
        /// Brings the size to inches first, then multiplies each side by the DPI of its own axis
        /// and truncates. 10 x 5 cm becomes 3.94 x 1.97 inches after rounding, then 378 x 189
        /// pixels at 96 DPI.
        /// </summary>
        private Tuple<int, int> ConvertToPixels(SizeUnitEnum unit, Tuple<double, double> size, Tuple<double, double> dpi)
        {
            Tuple<double, double> sizeInch = null;
            if (unit == SizeUnitEnum.inches)
            {
                sizeInch = size;
            }
            else
            {
                sizeInch = ChangeUnit(unit, SizeUnitEnum.inches, size);
            }

            return new Tuple<int, int>((int)(sizeInch.Item1 * dpi.Item1), (int)(sizeInch.Item2 * dpi.Item2));
        }

        /// <summary>
        /// Uses the mean of the horizontal and vertical DPI for a length that applies to both axes,
        /// and truncates: 0.1 inch at 96 x 96 DPI is 9 pixels.
        /// </summary>
        private int ConvertInchesToPixels(double sizeInInches, Tuple<double, double> dpi)
        {
            return (int)(sizeInInches * ((dpi.Item1 + dpi.Item2) / 2));
        }

        /// <summary>
        /// Reads the DPI from the screen device context on each render. The context is released
        /// only after the Graphics wrapping it has been disposed.
        /// </summary>
        private Tuple<double, double> GetScreenDPI()
        {
            var screenDC = GetDC(IntPtr.Zero);
            double dpiX;
            double dpiY;
            using (Graphics g = Graphics.FromHdc(screenDC))
            {
                dpiX = g.DpiX;
                dpiY = g.DpiY;
            }
            ReleaseDC(IntPtr.Zero, screenDC);
            return new Tuple<double, double>(dpiX, dpiY);
        }

        /// <summary>
        /// Current size converted to inches and rounded to two decimals, for comparison with the
        /// inch limits.
        /// </summary>
        private Tuple<double, double> GetSizeInches()
        {
            return ChangeUnit(SizeUnit, SizeUnitEnum.inches, new Tuple<double, double>(ImageWidth, ImageHeight));
        }

        /// <summary>
        /// Converts an inch size back into the current unit and stores it. The flag is cleared
        /// between the two setters, so the width does not render and the height renders once with
        /// both new values.
        /// </summary>
        private void SetSizeInches(double width, double height)
        {
            Tuple<double, double> sizeInches = new Tuple<double, double>(width, height);
            var converted = ChangeUnit(SizeUnitEnum.inches, SizeUnit, sizeInches);
            _multipleChanges = true;
            ImageWidth = Math.Round(converted.Item1, 2);
            _multipleChanges = false;
            ImageHeight = Math.Round(converted.Item2, 2);
        }

        /// <summary>
        /// Compares against the limit in inches, so the check works the same in either unit.
        /// </summary>
        private bool WidthCanIncrease()
        {
            var current = GetSizeInches();
            return current.Item1 < MaxWidthInches;
        }

        /// <summary>
        /// Adds half an inch and clamps at the maximum, so 11.8 inches becomes 12 rather than 12.3;
        /// the height stays as read.
        /// </summary>
        private void WidthIncrease()
        {
            var current = GetSizeInches();
            double newW = current.Item1;
            newW += SizeButtonIncrementInches;
            if (newW > MaxWidthInches)
                newW = MaxWidthInches;
            SetSizeInches(newW, current.Item2);
        }

        /// <summary>
        /// Enabled while the width is above 0.5 inches, about 1.27 cm.
        /// </summary>
        private bool WidthCanDecrease()
        {
            var current = GetSizeInches();
            return current.Item1 > MinWidthInches;
        }

        /// <summary>
        /// Subtracts half an inch and clamps at the minimum, so 0.7 inches becomes 0.5 rather than
        /// 0.2.
        /// </summary>
        private void WidthDecrease()
        {
            var current = GetSizeInches();
            double newW = current.Item1;
            newW -= SizeButtonIncrementInches;
            if (newW < MinWidthInches)
                newW = MinWidthInches;
            SetSizeInches(newW, current.Item2);
        }

        /// <summary>
        /// Enabled while the height is below 10 inches.
        /// </summary>
        private bool HeightCanIncrease()
        {
            var current = GetSizeInches();
            return current.Item2 < MaxHeightInches;
        }

        /// <summary>
        /// Adds half an inch and clamps at 10 inches; the width stays as read.
        /// </summary>
        private void HeightIncrease()
        {
            var current = GetSizeInches();
            double newH = current.Item2;
            newH += SizeButtonIncrementInches;
            if (newH > MaxHeightInches)
                newH = MaxHeightInches;
            SetSizeInches(current.Item1, newH);
        }

        /// <summary>
        /// Enabled while the height is above 0.5 inches.
        /// </summary>
        private bool HeightCanDecrease()
        {
            var current = GetSizeInches();
            return current.Item2 > MinHeightInches;
        }

        /// <summary>
        /// Subtracts half an inch and clamps at 0.5 inches; the width stays as read.
        /// </summary>
        private void HeightDecrease()
        {
            var current = GetSizeInches();
            double newH = current.Item2;
            newH -= SizeButtonIncrementInches;
            if (newH < MinHeightInches)
                newH = MinHeightInches;
            SetSizeInches(current.Item1, newH);
        }

        /// <summary>
        /// BcImage is null after any failed or blank render and set together with
        /// _finalBitmapSource and _finalBitmap on success, so these commands are enabled only when
        /// both fields hold the last render.
        /// </summary>
        private bool CanCopyOrSaveImage()
        {
            return BcImage != null;
        }

        /// <summary>
        /// Puts the WPF source of the last render on the clipboard, then confirms with a message
        /// box.
        /// </summary>
        private void CopyImage()
        {
            Clipboard.SetImage(_finalBitmapSource);
            MessageBox.Show("Barcode image has been copied to the clipboard!", "Copy image", MessageBoxButton.OK);
        }

        /// <summary>
        /// Asks for a file name and saves the GDI+ bitmap, at its screen pixel size and rotation,
        /// in the format chosen by the extension; a cancelled dialog saves nothing.
        /// </summary>
        private void SaveImage()
        {
            SaveFileDialog dlg = new SaveFileDialog()
            {
                Filter = "JPG Image (*.jpg)|*.jpg|PGN Image (*.png)|*.png|BMP Image (*.bmp)|*.bmp",
                OverwritePrompt = true,
                RestoreDirectory = true
            };
            bool? result = dlg.ShowDialog();
            if (result == false)
                return;

            var filename = dlg.FileName;
            // Compared in upper case, so .png and .PNG both match; any other extension, such as
            // .jpeg, shows a message and saves nothing.
            var ext = Path.GetExtension(filename).ToUpper();
            switch(ext)
            {
                case ".JPG":
                    _finalBitmap.Save(filename, ImageFormat.Jpeg);
                    break;
                case ".PNG":
                    _finalBitmap.Save(filename, ImageFormat.Png);
                    break;
                case ".BMP":
                    _finalBitmap.Save(filename, ImageFormat.Bmp);
                    break;
                default:
                    MessageBox.Show(string.Format("Barcode image has not been saved: {0} is not a JPG, PNG or BMP file!", Path.GetFileName(filename)), "Save to file", MessageBoxButton.OK);
                    return;
            }
            MessageBox.Show(string.Format("Barcode image has been saved to {0}!", Path.GetFileName(filename)), "Save to file", MessageBoxButton.OK);            
        }

        /// <summary>
        /// Enabled while either the data or the title holds text.
        /// </summary>
        private bool CanClear()
        {
            return !string.IsNullOrWhiteSpace(BcData) || !string.IsNullOrWhiteSpace(BcTitle);
        }

        /// <summary>
        /// Each assignment re-renders; once the data is blank, the render only clears the image and
        /// the error.
        /// </summary>
        private void Clear()
        {
            BcData = string.Empty;
            BcTitle = string.Empty;
        }

        /// <summary>
        /// Copies the sample for the current type into the data and the title; each of these
        /// setters calls RefreshBarCode.
        /// </summary>
        private void TrySample()
        {
            _multipleChanges = true;
            BcData = SampleData;
            _multipleChanges = false;
            BcTitle = SampleTitle;
        }

        #endregion
    }
}
