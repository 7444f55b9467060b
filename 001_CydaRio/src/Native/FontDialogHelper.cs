/*
 * Shows the Win32 font-selection dialog over a WPF window and turns the user's choice into a
 * FontDialogResult. Show fills a LOGFONT from the current family and size, copies it to unmanaged
 * memory, points a CHOOSEFONT at it and calls ChooseFont, which edits that memory in place. On OK
 * the edited LOGFONT and the returned point size are read back. On cancel or failure the result is
 * null, and the unmanaged block is freed either way.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;

namespace CydaRio.Native
{
    /// <summary>
    /// Win32 Font Dialog 結果を格納するクラス。
    /// </summary>
    public class FontDialogResult
    {
        /// <summary>
        /// These defaults matter only for instances built elsewhere, because Show sets all four
        /// properties.
        /// </summary>
        public string FontFamily { get; set; } = "Segoe UI";
        public double FontSize { get; set; } = 14.0;
        public bool IsBold { get; set; } = false;
        public bool IsItalic { get; set; } = false;
    }

    /// <summary>
    /// 標準の Win32 ChooseFont API を呼び出すヘルパークラス。
    /// </summary>
    public static class FontDialogHelper
    {
        [DllImport("comdlg32.dll", CharSet = CharSet.Auto)]
        private static extern bool ChooseFont(ref CHOOSEFONT lpcf);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct LOGFONT
        {
            public int lfHeight;
            public int lfWidth;
            public int lfEscapement;
            public int lfOrientation;
            public int lfWeight;
            public byte lfItalic;
            public byte lfUnderline;
            public byte lfStrikeOut;
            public byte lfCharSet;
            public byte lfOutPrecision;
            public byte lfClipPrecision;
            public byte lfQuality;
            public byte lfPitchAndFamily;
            /// <summary>
            /// Marshalled as a fixed 32-character buffer that includes the terminator, so a longer
            /// face name is cut when it is copied in.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string lfFaceName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct CHOOSEFONT
        {
            /// <summary>
            /// Set from Marshal.SizeOf of this struct, so adding, removing or resizing a field
            /// changes the size the API is told.
            /// </summary>
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hDC;
            public IntPtr lpLogFont;
            public int iPointSize;
            public int Flags;
            public int rgbColors;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string? lpTemplateName;
            public IntPtr hInstance;
            public string? lpszStyle;
            public short nFontType;
            public short ___MISSING_ALIGNMENT__;
            public int nSizeMin;
            public int nSizeMax;
        }

        /// <summary>
        /// CF_INITTOLOGFONTSTRUCT makes the dialog start from the LOGFONT behind lpLogFont, and
        /// FW_BOLD is the threshold used when the weight is read back.
        /// </summary>
        private const int CF_SCREENFONTS = 0x00000001;
        private const int CF_INITTOLOGFONTSTRUCT = 0x00000040;
        private const int FW_BOLD = 700;
        private const int FW_REGULAR = 400;

        /// <summary>
        /// Win32 フォント選択ダイアログを表示します。
        /// </summary>
        /// <param name="owner">親ウィンドウ</param>
        /// <param name="currentFontFamily">現在のフォントファミリー名</param>
        /// <param name="currentFontSize">現在のフォントサイズ (pt)</param>
        /// <returns>OK が押された場合は結果、キャンセルの場合は null</returns>
        public static FontDialogResult? Show(System.Windows.Window owner, string currentFontFamily, double currentFontSize)
        {
            var hwnd = new WindowInteropHelper(owner).Handle;

            // 初期フォント構造体の設定
            LOGFONT lf = new LOGFONT
            {
                lfFaceName = string.IsNullOrEmpty(currentFontFamily) ? "Segoe UI" : currentFontFamily,
                lfHeight = -(int)Math.Round(currentFontSize * 96.0 / 72.0), // pt から px に変換
                lfWeight = FW_REGULAR
            };

            // The negative lfHeight above asks for a character height in pixels at 96 DPI: 14 pt
            // gives 14*96/72 ≈ 18.67, which rounds to 19 and is stored as -19. The struct is
            // copied to unmanaged memory because CHOOSEFONT carries only a pointer, and the dialog
            // writes its result back through that pointer.
            IntPtr pLf = Marshal.AllocHGlobal(Marshal.SizeOf(lf));
            Marshal.StructureToPtr(lf, pLf, false);

            try
            {
                CHOOSEFONT cf = new CHOOSEFONT
                {
                    lStructSize = Marshal.SizeOf(typeof(CHOOSEFONT)),
                    hwndOwner = hwnd,
                    lpLogFont = pLf,
                    Flags = CF_SCREENFONTS | CF_INITTOLOGFONTSTRUCT
                };

                // Returns false on cancel and on failure alike, so both fall through to the null
                // return after the finally block frees pLf.
                if (ChooseFont(ref cf))
                {
                    // ユーザーが選択したフォントを読み取る
                    LOGFONT resultLf = Marshal.PtrToStructure<LOGFONT>(pLf);
                    // iPointSize is in tenths of a point, so 120 gives 12.0. A non-positive value
                    // keeps the caller's size.
                    double returnedPointSize = cf.iPointSize / 10.0;
                    if (returnedPointSize <= 0) returnedPointSize = currentFontSize;

                    // Weights from 700 up count as bold, so a 600 face reports false. Any nonzero
                    // lfItalic counts as italic.
                    return new FontDialogResult
                    {
                        FontFamily = resultLf.lfFaceName,
                        FontSize = returnedPointSize,
                        IsBold = resultLf.lfWeight >= FW_BOLD,
                        IsItalic = resultLf.lfItalic != 0
                    };
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pLf);
            }

            return null;
        }
    }
}
