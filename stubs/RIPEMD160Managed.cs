// Stand-in for the .NET Framework's RIPEMD160Managed, which .NET lacks: hands the work on to BouncyCastle's RipeMD160Digest.
using Org.BouncyCastle.Crypto.Digests;

namespace System.Security.Cryptography
{
    class RIPEMD160Managed : HashAlgorithm
    {
        private RipeMD160Digest digest = new RipeMD160Digest();

        public RIPEMD160Managed()
        {
            HashSizeValue = 160;
        }

        public override void Initialize()
        {
            digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            byte[] result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }
    }
}
