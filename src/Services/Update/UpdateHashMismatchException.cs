using System;

namespace GartaTro.UI.Services.Update
{
    /// <summary>
    /// Exceptie specifica pentru hash mismatch intre manifest si fisierul descarcat.
    /// Permite logging structurat si raportare tehnica detaliata.
    /// </summary>
    public class UpdateHashMismatchException : InvalidOperationException
    {
        private readonly string _expectedHash;
        private readonly string _actualHash;
        private readonly string _filePath;

        public UpdateHashMismatchException(string expectedHash, string actualHash, string filePath)
            : base($"SHA-256 hash doğrulaması başarısız: beklenen {expectedHash}, hesaplanan {actualHash}")
        {
            _expectedHash = expectedHash;
            _actualHash = actualHash;
            _filePath = filePath;
        }

        public string ExpectedHash => _expectedHash;
        public string ActualHash => _actualHash;
        public string FilePath => _filePath;
    }
}
