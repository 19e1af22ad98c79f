namespace PdfSigning2 {
/// <summary>
/// Wrapper around one result list.
/// </summary>
internal class ListHolder {
  public App.CertificateStorage.ObjectList Results=new App.CertificateStorage.ObjectList();
}
}
