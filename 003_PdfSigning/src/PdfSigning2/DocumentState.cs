namespace PdfSigning2
{
	/// <summary>
	/// The legal attestation of a document signature (the catalog's /Legal dictionary): the counts
	/// of the content kinds that may alter the document's appearance, -1 for a count that is not
	/// set, and the free attestation text.
	/// </summary>
	internal class DocumentState
	{
		public bool LegalAttestationEnabled;
		public int JavaScriptActions, LaunchActions, UriActions, MovieActions, SoundActions;
		public int HideAnnotationActions, GoToRemoteActions, AlternateImages, ExternalStreams;
		public int TrueTypeFonts, ExternalRefXobjects, ExternalOpiDicts, NonEmbeddedFonts;
		public int DevDepGsOp, DevDepGsHt, DevDepGsTr, DevDepGsUcr, DevDepGsBg, DevDepGsFl;
		public int Annotations;
		public bool OptionalContent;
		public ByteBuffer Attestation = new ByteBuffer();

		public DocumentState()
		{
			Reset();
		}

		public void Reset()
		{
			LegalAttestationEnabled = false;
			JavaScriptActions = LaunchActions = UriActions = MovieActions = SoundActions = -1;
			HideAnnotationActions = GoToRemoteActions = AlternateImages = ExternalStreams = -1;
			TrueTypeFonts = ExternalRefXobjects = ExternalOpiDicts = NonEmbeddedFonts = -1;
			DevDepGsOp = DevDepGsHt = DevDepGsTr = DevDepGsUcr = DevDepGsBg = DevDepGsFl = -1;
			Annotations = -1;
			OptionalContent = false;
			Attestation.Clear();
		}
	}
}
