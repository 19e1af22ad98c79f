/*
 * Keeps a header field table for HTTP header compression. List slot 0 is an empty placeholder,
 * slots 1 to 61 hold a fixed static table, and slots from 62 onward hold dynamically added fields,
 * newest first. Reset rebuilds the static part and empties the dynamic part, and the constructor
 * calls it so the list is ready before any insert. AddEntry puts a new field at slot 62 and adds
 * its cost to a running size, and EvictTo later drops fields from the end, the oldest ones, until
 * that size fits a limit. FindEntry and FindName search linearly from slot 1 and return the first
 * matching index, or -1.
 */
using System;
using App.Core;
namespace PdfSigning
{
	/// <summary>
	/// Every instance carries its own copy of the static table, rebuilt on each Reset, so instances
	/// share no state.
	/// </summary>
	internal class HeaderTable
	{
		/// <summary>
		/// Index where the dynamic table starts
		/// </summary>
		public const int DynamicStart = 61+1;
		/// <summary>
		/// Cost of the dynamic entries only, each counted as name length plus value length plus 32.
		/// Static entries and the placeholder add nothing, so a fresh table reports 0.
		/// </summary>
		private int size;
		/// <summary>
		/// Holds HeaderField objects cast back on every read. Index 0 is the placeholder, 1 to 61
		/// are static, and 62 upward are dynamic with the newest at 62.
		/// </summary>
		private ObjectList entries = new ObjectList();

		internal HeaderTable()
		{
			// Must run before any AddEntry, because inserting at index 62 needs the list to
			// already hold 62 items.
			Reset();
		}

		/// <summary>
		/// Returns only the dynamic cost described at the size field, not the number of entries.
		/// </summary>
		public int GetSize()
		{
			return this.size;
		}

		/// <summary>
		/// Restores the table to its initial 62 entries and discards every dynamic field.
		/// </summary>
		public void Reset()
		{
			// Size is zeroed together with the clear so it keeps matching the now empty dynamic
			// part.
			this.size = 0;
			// Clearing first keeps a repeated Reset from appending a second static table after the
			// first.
			this.entries.Clear();

			/*
			  Static table.  Table 1 from draft-ietf-httpbis-header-compression-06
			  index    header-name       header-value
					0 					""												0
					1       :authority                                      1
					2       :method                       GET               2
					3       :method                       POST              2
					4       :path                         /                 2
					5       :path                         /index.html       2
					6       :scheme                       http              2
					7       :scheme                       https             2
					8       :status                       200               3
					9       :status                       204               3
					10      :status                       206               3
					11      :status                       304               3
					12      :status                       400               3
					13      :status                       404               3
					14      :status                       500               3
					15      accept-charset                                  1
					16      accept-encoding               gzip, deflate     1
					17      accept-language                                 1
					18      accept-ranges                                   1
					19      accept                                          1
					20      access-control-allow-origin                     1
					21      age                                             1
					22      allow                                           1
					23      authorization                                   1
					24      cache-control                                   1
					25      content-disposition                             1
					26      content-encoding                                1
					27      content-language                                1
					28      content-length                                  1
					29      content-location                                1
					30      content-range                                   1
					31      content-type                                    1
					32      cookie                                          1
					33      date                                            1
					34      etag                                            1
					35      expect                                          1
					36      expires                                         1
					37      from                                            1
					38      host                                            1
					39      if-match                                        1
					40      if-modified-since                               1
					41      if-none-match                                   1
					42      if-range                                        1
					43      if-unmodified-since                             1
					44      last-modified                                   1
					45      link                                            1
					46      location                                        1
					47      max-forwards                                    1
					48      proxy-authenticate                              1
					49      proxy-authorization                             1
					50      range                                           1
					51      referer                                         1
					52      refresh                                         1
					53      retry-after                                     1
					54      server                                          1
					55      set-cookie                                      1
					56      strict-transport-security                       1
					57      transfer-encoding                               1
					58      user-agent                                      1
					59      vary                                            1
					60      via                                             1
					61      www-authenticate                                1

				Start with empty head element
			*/

			this.entries.Add( new HeaderField(	"",""                                                     ) );
			// From here on each list index equals the table number in the comment above. For
			// example, :method POST lands at 3 and :status 200 at 8.
			this.entries.Add( new HeaderField(	":authority",""                                           ) );
			this.entries.Add( new HeaderField(	":method","GET"                                           ) );
			this.entries.Add( new HeaderField(	":method","POST"                                           ) );
			this.entries.Add( new HeaderField(	":path","/"                                               ) );
			this.entries.Add( new HeaderField(	":path","/index.html"                                     ) );
			this.entries.Add( new HeaderField(	":scheme","http"                                          ) );
			this.entries.Add( new HeaderField(	":scheme","https"                                         ) );
			this.entries.Add( new HeaderField(	":status","200"                                           ) );
			this.entries.Add( new HeaderField(	":status","204"                                           ) );
			this.entries.Add( new HeaderField(	":status","206"                                           ) );
			this.entries.Add( new HeaderField(	":status","304"                                           ) );
			this.entries.Add( new HeaderField(	":status","400"                                           ) );
			this.entries.Add( new HeaderField(	":status","404"                                           ) );
			this.entries.Add( new HeaderField(	":status","500"                                           ) );
			this.entries.Add( new HeaderField(	"accept-charset",""                                       ) );
			// The only static entry from 15 upward with a non-empty value, so FindEntry matches it
			// only when the value is exactly "gzip, deflate".
			this.entries.Add( new HeaderField(	"accept-encoding","gzip, deflate"				              ) );
			this.entries.Add( new HeaderField(	"accept-language",""                                      ) );
			this.entries.Add( new HeaderField(	"accept-ranges",""                                        ) );
			this.entries.Add( new HeaderField(	"accept",""                                               ) );
			this.entries.Add( new HeaderField(	"access-control-allow-origin",""                          ) );
			this.entries.Add( new HeaderField(	"age",""                                                  ) );
			this.entries.Add( new HeaderField(	"allow",""                                                ) );
			this.entries.Add( new HeaderField(	"authorization",""                                        ) );
			this.entries.Add( new HeaderField(	"cache-control",""                                        ) );
			this.entries.Add( new HeaderField(	"content-disposition",""                                  ) );
			this.entries.Add( new HeaderField(	"content-encoding",""                                     ) );
			this.entries.Add( new HeaderField(	"content-language",""                                     ) );
			this.entries.Add( new HeaderField(	"content-length",""                                       ) );
			this.entries.Add( new HeaderField(	"content-location",""                                     ) );
			this.entries.Add( new HeaderField(	"content-range",""                                        ) );
			this.entries.Add( new HeaderField(	"content-type",""                                         ) );
			this.entries.Add( new HeaderField(	"cookie",""                                               ) );
			this.entries.Add( new HeaderField(	"date",""                                                 ) );
			this.entries.Add( new HeaderField(	"etag",""                                                 ) );
			this.entries.Add( new HeaderField(	"expect",""                                               ) );
			this.entries.Add( new HeaderField(	"expires",""                                              ) );
			this.entries.Add( new HeaderField(	"from",""                                                 ) );
			this.entries.Add( new HeaderField(	"host",""                                                 ) );
			this.entries.Add( new HeaderField(	"if-match",""                                             ) );
			this.entries.Add( new HeaderField(	"if-modified-since",""                                    ) );
			this.entries.Add( new HeaderField(	"if-none-match",""                                        ) );
			this.entries.Add( new HeaderField(	"if-range",""                                             ) );
			this.entries.Add( new HeaderField(	"if-unmodified-since",""                                  ) );
			this.entries.Add( new HeaderField(	"last-modified",""                                        ) );
			this.entries.Add( new HeaderField(	"link",""                                                 ) );
			this.entries.Add( new HeaderField(	"location",""                                             ) );
			this.entries.Add( new HeaderField(	"max-forwards",""                                         ) );
			this.entries.Add( new HeaderField(	"proxy-authenticate",""                                   ) );
			this.entries.Add( new HeaderField(	"proxy-authorization",""                                  ) );
			this.entries.Add( new HeaderField(	"range",""                                                ) );
			this.entries.Add( new HeaderField(	"referer",""                                              ) );
			this.entries.Add( new HeaderField(	"refresh",""                                              ) );
			this.entries.Add( new HeaderField(	"retry-after",""                                          ) );
			this.entries.Add( new HeaderField(	"server",""                                               ) );
			this.entries.Add( new HeaderField(	"set-cookie",""                                           ) );
			this.entries.Add( new HeaderField(	"strict-transport-security",""                            ) );
			this.entries.Add( new HeaderField(	"transfer-encoding",""                                    ) );
			this.entries.Add( new HeaderField(	"user-agent",""                                           ) );
			this.entries.Add( new HeaderField(	"vary",""					                              ) );
			this.entries.Add( new HeaderField(	"via",""					                              ) );
			// Last static entry, at index 61. After it Count is 62, the position where AddEntry
			// inserts.
			this.entries.Add( new HeaderField(	"www-authenticate",""					                  ) );
		}  

		/// <summary>
		/// Index 0 yields the empty placeholder pair, 1 to 61 the static fields, and 62 onward the
		/// dynamic ones, newest first.
		/// </summary>
		public HeaderField GetEntry(int index)										
		{
			return (HeaderField)this.entries[index];
		}
	
		/// <summary>
		/// Drops dynamic entries from the oldest end until size is at most maxSize. For example,
		/// after AddEntry("a","bc") the size is 35, and EvictTo(0) removes that entry and leaves 0.
		/// With maxSize at or above the current size nothing is removed.
		/// </summary>
		public void EvictTo(int maxSize)
		{
			while (this.size > maxSize) 
			{
				// The last index holds the oldest dynamic entry, because every AddEntry pushes
				// earlier ones toward the end.
				int last = this.entries.Count - 1;
				HeaderField entry = (HeaderField)entries[last];      
				this.entries.Remove(entry);
				// Subtracts the same formula AddEntry added, so size stays the sum over the
				// remaining dynamic entries.
				this.size -= (entry.GetName().Length+entry.GetValue().Length + 32);
			}
		}
		/// <summary>
		/// Adds without evicting. A caller that needs the size bounded calls EvictTo afterwards.
		/// </summary>
		public void AddEntry(string name, string value)
		{
			// Inserting at 62 shifts every older dynamic entry up by one, so their indices change
			// after each add.
			this.entries.Insert(61+1, new HeaderField(name,value));
			// For example, name "x-id" (4) with value "42" (2) adds 4 + 2 + 32 = 38.
			this.size += name.Length+value.Length+32;
		}
		/// <summary>
		/// Returns the smallest index whose name and value both equal the field's, starting at 1 so
		/// the placeholder at 0 never matches. A static match therefore wins over an identical
		/// dynamic entry, and among dynamic entries the newest wins.
		/// </summary>
		public int FindEntry(HeaderField field) 
		{    
			// find a name-value match
			for (int i=1; i< this.entries.Count; ++i) 
			{		
				// String.Equals compares ordinally and case-sensitively, so "Accept" does not
				// match "accept".
				if ( ((HeaderField)this.entries[i]).GetName().Equals(field.GetName())  && ((HeaderField)this.entries[i]).GetValue().Equals(field.GetValue()) )
				{
					return i;
				}		
			}
			// -1 means neither the static nor the dynamic part holds this exact pair.
			return -1;
		}
		/// <summary>
		/// Returns the first index whose name matches, ignoring values. For example, ":status"
		/// gives 8 even when a value other than 200 is wanted.
		/// </summary>
		public int FindName(string name) 
		{
			int index = -1; 
			// find a name match
			for (int i=1;i<this.entries.Count; ++i) 
			{		
				// This is the same case-sensitive comparison as in FindEntry, and the loop starts
				// at 1 so an empty name never returns 0.
				if ( ((HeaderField)this.entries[i]).GetName().Equals(name) )
				{
					index = i;
					return index;
				}		
			}
			// Stays -1 when no entry carries this name.
			return index;
		}
	}
}
