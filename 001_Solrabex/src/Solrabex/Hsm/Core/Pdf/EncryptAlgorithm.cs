/*
 * Gives the three AES variants fixed numeric values for choosing a PDF encryption algorithm.
 */
using Solrabex.Hsm.Core.Interfaces;

namespace Solrabex.Hsm.Core.Pdf
{
    public enum EncryptAlgorithm
    {
        ALGORITHM_AES128 = 28677,
        ALGORITHM_AES192 = 28678,
        ALGORITHM_AES256 = 28679
    }
}
