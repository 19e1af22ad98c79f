/*
 * Converts a PDF permission integer into eight boolean flags and back, with the bit layout chosen
 * by the security revision and an extended mode. LoadFromValue reads the bits 4, 8, 16 and 32, and
 * for revision 3 and above also 256, 512, 1024 and 2048. ToValue writes them back out. Revision 2
 * has only four bits, so its paired flags share one bit in both directions.
 */
namespace PdfSigning2
{
	internal class PermissionBits
	{
		public bool Modify;

		public bool Copy;

		public bool Annotate;

		public bool FillForms;

		public bool Accessibility;

		public bool Assemble;

		public bool Print;

		public bool PrintHighQuality;

		/// <summary>
		/// Every flag starts false, so a new object denies all permissions until it is loaded or
		/// set.
		/// </summary>
		public PermissionBits()
		{
			this.ClearAll();
		}

		public void ResetFlags()
		{
			this.ClearAll();
		}

		public void LoadFromValue(int value, int revision, bool extended)
		{
			// Revision 2 stores four bits, and each later flag copies its partner; e.g. value 12
			// (8|4) makes Modify, Assemble, Print and PrintHighQuality true and the rest false.
			if (revision == 2)
			{
				this.Modify = (value & 8) == 8;
				this.Copy = (value & 16) == 16;
				this.Annotate = (value & 32) == 32;
				this.FillForms = this.Annotate;
				this.Accessibility = this.Copy;
				this.Assemble = this.Modify;
				this.Print = (value & 4) == 4;
				this.PrintHighQuality = this.Print;
				return;
			}
			// A revision below 2 matches neither branch and leaves every flag unchanged.
			if (revision >= 3)
			{
				if (extended)
				{
					this.Print = (value & 4) > 0;
					this.Modify = (value & 8) > 0;
					this.Copy = (value & 16) > 0;
					this.Annotate = (value & 32) > 0;
					// In extended mode, FillForms is granted by either bit 32 or bit 256.
					this.FillForms = this.Annotate || (value & 256) > 0;
					this.Accessibility = (value & 512) > 0;
					this.Assemble = (value & 1024) > 0;
					this.PrintHighQuality = (value & 2048) > 0;
					return;
				}
				this.Modify = (value & 8) == 8;
				this.Copy = (value & 16) == 16;
				this.Annotate = (value & 32) == 32;
				this.FillForms = (value & 256) == 256;
				this.Accessibility = (value & 512) == 512;
				this.Assemble = (value & 1024) == 1024;
				this.Print = (value & 4) == 4;
				this.PrintHighQuality = (value & 2048) == 2048;
			}
		}

		public int ToValue(int revision, bool extended)
		{
			// Starts with bits 64 and 128 set; each branch then ORs in one bit per granted
			// permission.
			int result = 192;
			if (revision == 2)
			{
				// Revision 2 has one bit for each pair, so either flag of a pair sets it.
				if (this.Modify || this.Assemble)
				{
					result |= 8;
				}
				if (this.Copy || this.Accessibility)
				{
					result |= 16;
				}
				if (this.Annotate || this.FillForms)
				{
					result |= 32;
				}
				if (this.Print || this.PrintHighQuality)
				{
					result |= 4;
				}
			}
			else
			{
				if (revision >= 3)
				{
					if (extended)
					{
						// Extended mode replaces the starting value with 1, which drops bits 64
						// and 128.
						result = 1;
						if (this.Print || this.PrintHighQuality)
						{
							result |= 4;
						}
						if (this.Modify)
						{
							result |= 8;
						}
						if (this.Copy)
						{
							result |= 16;
						}
						if (this.Annotate)
						{
							result |= 32;
						}
						if (this.FillForms)
						{
							result |= 256;
						}
						// Copy also sets bit 512 here, so a value written with only Copy reads
						// back with Accessibility true.
						if (this.Accessibility || this.Copy)
						{
							result |= 512;
						}
						if (this.Assemble)
						{
							result |= 1024;
						}
						if (this.PrintHighQuality)
						{
							result |= 2048;
						}
					}
					else
					{
						if (this.Modify)
						{
							result |= 8;
						}
						if (this.Copy)
						{
							result |= 16;
						}
						if (this.Annotate)
						{
							result |= 32;
						}
						if (this.FillForms)
						{
							result |= 256;
						}
						if (this.Accessibility)
						{
							result |= 512;
						}
						if (this.Assemble)
						{
							result |= 1024;
						}
						if (this.Print)
						{
							result |= 4;
						}
						if (this.PrintHighQuality)
						{
							result |= 2048;
						}
						// Sets every bit from 4096 upward, so the int turns negative; e.g. only
						// Print gives 196, then 0xFFFFF0C4, which is -3900.
						result = (int)(result | 4294963200L);
					}
				}
			}
			return result;
		}

		public void ClearAll()
		{
			this.SetFlags(false);
		}

		public void SetAll()
		{
			this.SetFlags(true);
		}

		/// <summary>
		/// ClearAll and SetAll both go through this method, so they always touch the same eight
		/// fields.
		/// </summary>
		private void SetFlags(bool value)
		{
			this.Modify = value;
			this.Copy = value;
			this.Annotate = value;
			this.FillForms = value;
			this.Accessibility = value;
			this.Assemble = value;
			this.Print = value;
			this.PrintHighQuality = value;
		}
	}
}
