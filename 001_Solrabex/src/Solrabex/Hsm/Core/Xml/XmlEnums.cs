/*
 * Declares an asynchronous delegate that receives a sender and a hash and returns bytes.
 */
using Solrabex.Hsm.Core.Interfaces;

using SBPDF;
using SBX509;
using SBXMLSec;

using SBUtils;

namespace Solrabex.Hsm.Core.Xml
{
    public delegate Task<byte[]> TSBXMLRemoteSignAsyncEvent(
        object sender,
        byte[] hash);

}
