using UnityEngine.Networking;

/// <summary>
/// Accepts any certificate, self-signed included, without a key check; used only when allowInsecureConnections is on
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        // True accepts every certificate; certificateData is never read.
        return true;
    }
}
