/*
 * Pairs a record type name with its field names; FieldCount is set once, from the array length at
 * construction.
 */
namespace PdfSigning2
{
	internal class RecordTypeInfo {

		public int FieldCount;
		public string Name = "";
		public string[] FieldNames = new string[0];

		internal RecordTypeInfo(string typeName, string[] fieldNames) {

			Name = typeName;
			FieldCount = fieldNames.Length;
			FieldNames = fieldNames;
		} //constructor

	} //end class
}//end namespace
