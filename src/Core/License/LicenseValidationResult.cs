/*
 * Plain result holder with settable properties and no logic; every text field is nullable and
 * VencimentoEm is a string, not a date.
 */
namespace RemoteDesk.Core.License
{
    public class LicenseValidationResult
    {
        public bool Success { get; set; }
        public bool Valid { get; set; }
        public string? Error { get; set; }
        public int EmpresaId { get; set; }
        public string? EmpresaNome { get; set; }
        public string? Plano { get; set; }
        public string? ChaveVinculo { get; set; }
        public string? VencimentoEm { get; set; }
    }
}
