namespace PdfSigning2
{
    /// <summary>
    /// The domain parameters of one curve, read from the CurveDomainParameters registry under the
    /// names the ECC code uses: the registry keeps the generator in its Order and CofactorBytes
    /// fields and the group order in SeedBytes. The key of a curve is its registry id (80 when
    /// the parameters match no registered curve).
    /// </summary>
    internal class EcCurveSpec
    {
        public const int NoMatchKey = 80;

        private readonly CurveDomainParameters parameters;

        private EcCurveSpec(CurveDomainParameters parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Explicit parameters; a registered curve with the same values is recognised.
        /// </summary>
        public EcCurveSpec(byte[] prime, byte[] a, byte[] b, byte[] generatorX, byte[] generatorY, byte[] order, byte[] seed)
        {
            parameters = new CurveDomainParameters(prime, a, b, generatorX, generatorY, order, seed);
        }

        /// <summary>
        /// The registered curve with this key, or null.
        /// </summary>
        public static EcCurveSpec Find(int key)
        {
            CurveDomainParameters found = CurveDomainParameters.GetCurveById(key);
            return found == null ? null : new EcCurveSpec(found);
        }

        public int GetKey()
        {
            return parameters.LookupCurveId();
        }

        /// <summary>
        /// The registry entry behind this spec, for its point encoding.
        /// </summary>
        internal CurveDomainParameters Parameters => parameters;

        public bool IsValid()
        {
            return parameters.IsValid();
        }

        public byte[] Prime => parameters.FieldPrime;
        public byte[] FieldModulus => parameters.FieldPrime;
        public byte[] A => parameters.CurveA;
        public byte[] CoefficientA => parameters.CurveA;
        public byte[] B => parameters.CurveB;
        public byte[] CoefficientB => parameters.CurveB;
        public byte[] GeneratorX => parameters.Order;
        public byte[] GeneratorY => parameters.CofactorBytes;
        public byte[] Order => parameters.SeedBytes;
        public byte[] Seed => parameters.ExtraSeedBytes;
        public int Cofactor => parameters.CofactorValue;

        /// <summary>
        /// 24577 for a prime field, 24578 for a binary field given by its reduction polynomial.
        /// </summary>
        public int FieldType => parameters.RepresentationMode;

        /// <summary>
        /// The field code (24832 generic, 24833 to 24842 a field with its own fast reduction).
        /// </summary>
        public int FieldSize => parameters.FieldCode;

        public int GetFieldBits()
        {
            return parameters.GetFieldDegreeBits();
        }

        public static int GetBitLength(byte[] data)
        {
            return CurveDomainParameters.BitLength(data);
        }

        /// <summary>
        /// Loads big-endian bytes into result at the width of field.
        /// </summary>
        public static void ToFieldElement(byte[] data, BigNumber field, ref BigNumber result)
        {
            CurveDomainParameters.LoadBigInt(data, field, ref result);
        }
    }
}
