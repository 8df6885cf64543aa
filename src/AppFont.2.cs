using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalteZa
{
    internal static class AppFont
    {
        private static readonly PrivateFontCollection _pfc;
        private static readonly FontFamily _family;

        /// <summary>
        /// If the font resource is missing or fails to load, _family stays null and Get falls back
        /// to Tahoma, so the app still starts without the embedded font.
        /// </summary>
        static AppFont()
        {
            _pfc = new PrivateFontCollection();
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                const string resourceName = "GalteZa.Vazirmatn-Regular.ttf";
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        var data = new byte[stream.Length];
                        // A single Read call is assumed to fill the whole buffer.
                        stream.Read(data, 0, data.Length);
                        var ptr = Marshal.AllocCoTaskMem(data.Length);
                        try
                        {
                            Marshal.Copy(data, 0, ptr, data.Length);
                            _pfc.AddMemoryFont(ptr, data.Length);
                        }
                        finally
                        {
                            // The memory is freed right after AddMemoryFont, on the assumption
                            // that the collection no longer needs the buffer once it has been
                            // added.
                            Marshal.FreeCoTaskMem(ptr);
                        }
                    }
                    _family = _pfc.Families.Length > 0 ? _pfc.Families[0] : null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a new Font on every call; the caller owns it and should dispose it.
        /// </summary>
        public static Font Get(float size, FontStyle style = FontStyle.Regular)
        {
            if (_family == null)
                return new Font("Tahoma", size, style);
            return new Font(_family, size, style);
        }
    }
}
