#nullable enable
namespace RallaVia.Drawing
{
    internal partial record PDF : Software
    {
        public PDF() : base(PKG.PDFjs) { }
        public string Html = string.Empty;
        public string Dir = string.Empty;
    }
}
