#nullable enable
namespace RallaVia.WPF
{
    internal partial record PDF : IRender3.LibPDFjs
    {
        public string Html = string.Empty;
        public string Dir = string.Empty;
    }
}
