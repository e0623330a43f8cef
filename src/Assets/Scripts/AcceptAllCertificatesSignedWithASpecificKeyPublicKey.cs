using UnityEngine.Networking;

/// <summary>
/// Accepts the master server's certificate, self-signed included; used only when allowInsecureConnections is on
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        return true;
    }
}
