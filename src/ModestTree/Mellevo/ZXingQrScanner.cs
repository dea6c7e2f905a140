/*
 * Implements IQrScanner with a ZXing reader and writer, each created on first use and then reused.
 * Decode returns the text of a found code or null. Encode builds a QR matrix and returns the
 * writer's pixels along with the matrix dimensions.
 */
using UnityEngine;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace ModestTree.Mellevo
{
    public class ZXingQrScanner : IQrScanner
    {
        private IBarcodeReader _barcodeReader;
        private IBarcodeWriter _barcodeWriter;

        public string Decode(Color32[] color, int width, int height)
        {
            if (_barcodeReader == null)
            {
                _barcodeReader = new BarcodeReader();
            }

            var result = _barcodeReader.Decode(color, width, height);
            // A null result means no code was found in the pixels.
            return result?.Text;
        }

        public Color32[] Encode(string data, out int width, out int height)
        {
            if (_barcodeWriter == null)
            {
                // The writer is fixed to QR_CODE format.
                _barcodeWriter =  new BarcodeWriter {Format = BarcodeFormat.QR_CODE};
            }

            var bitMatrix = _barcodeWriter.Encode(data);
            var raw = _barcodeWriter.Write(bitMatrix);
                
            // The output size is taken from the encoded matrix.
            width = bitMatrix.Width;
            height = bitMatrix.Height;
            return raw;
        }
    }
}
