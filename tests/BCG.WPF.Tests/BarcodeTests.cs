/*
 * Tests Barcode.Encode in three ways: it draws black bars on white, reads them back with ZXing's
 * BarcodeReader, expects ArgumentException for data its type rejects, and compares Telepen pixels
 * with modules worked out by hand.
 */
using System;
using System.Drawing;
using System.Linq;
using BarcodeLib;
using Xunit;
using ZXing;

namespace BCG.WPF.Tests
{
    public class BarcodeTests
    {
        private static Bitmap Encode(TYPE type, string data, int width = 366, int height = 158)
        {
            return (Bitmap)new Barcode().Encode(type, data, Color.Black, Color.White, width, height);
        }

        private static string Decode(TYPE type, string data)
        {
            // With ?. the result is null, rather than an exception, when nothing can be read.
            return new BarcodeReader().Decode(Encode(type, data))?.Text;
        }

        [Fact]
        public void BarsDecodeBackToTheData()
        {
            Assert.Equal("BCG-42", Decode(TYPE.CODE128, "BCG-42"));
        }

        [Fact]
        public void GtinCheckDigitIsComputedAndAWrongOneReplaced()
        {
            Assert.Equal("5012345678900", Decode(TYPE.EAN13, "501234567890"));
            // Gtin keeps only the first 12 digits, so the wrong final 1 is replaced by the
            // computed 0.
            Assert.Equal("5012345678900", Decode(TYPE.EAN13, "5012345678901"));
        }

        [Fact]
        public void DataInvalidForItsTypeThrows()
        {
            Assert.Throws<ArgumentException>(() => Encode(TYPE.CODE39, "abc"));
            Assert.Throws<ArgumentException>(() => Encode(TYPE.EAN13, "50123456789"));
            Assert.Throws<ArgumentException>(() => Encode(TYPE.BOOKLAND, "5012345678900"));
            Assert.Throws<ArgumentException>(() => Encode(TYPE.PHARMACODE, "131071"));
            Assert.Throws<ArgumentException>(() => Encode(TYPE.Codabar, "A12X4A"));
            // These characters need more than 100 modules, so moduleWidth becomes 0 and Encode
            // throws.
            Assert.Throws<ArgumentException>(() => Encode(TYPE.CODE128, "ABCDEFG1234567", width: 100));
        }

        [Fact]
        public void TelepenFollowsItsSpecification()
        {
            // Start '_', 'A', check character '>' and stop 'z', 16 modules each.
            const string expected = "1010101010111000" + "1011101110111000" + "1000101010100010" + "1110001010101010";
            // The width equals the module count, so each module is one pixel. With no label, a
            // height of 1 still leaves barHeight at 1.
            Bitmap image = Encode(TYPE.TELEPEN, "A", expected.Length, 1);
            string modules = string.Concat(Enumerable.Range(0, image.Width).Select(x => image.GetPixel(x, 0).R == 0 ? '1' : '0'));
            Assert.Equal(expected, modules);
        }
    }
}
