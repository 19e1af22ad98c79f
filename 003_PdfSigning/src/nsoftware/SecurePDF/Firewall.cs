/*
 * Exposes firewall connection settings as an object that designers can show and edit. Each
 * property getter and setter forwards to an inner PdfSigning2.FirewallSettings instance. Any
 * PdfSigning2.EngineException from that instance is rethrown as SecurePDFException, so callers
 * handle one exception type. The public constructor creates new settings. The internal constructor
 * and Unwrap let FirewallList store the inner objects and build wrappers around them when needed.
 */
using System;
using System.ComponentModel;

using PdfSigning2;
using App.CertificateStorage;




namespace nsoftware.SecurePDF {
	[TypeConverter (typeof(ExpandableObjectConverter))]
	public class Firewall :
	System.ICloneable,
	System.IDisposable,
	PdfSigning2.IDescribable
	{
		/// <summary>
		/// Holds all of the state. After Dispose it is null, and reading a property then raises
		/// NullReferenceException, which the EngineException handlers do not catch.
		/// </summary>
		private PdfSigning2.FirewallSettings obj;

		///<summary>Creates a new Firewall object with default settings.</summary>
		public Firewall()
		{
			this.obj = new PdfSigning2.FirewallSettings();
		}

		internal PdfSigning2.FirewallSettings Unwrap()
		{
			return this.obj;
		}

		/// <summary>
		/// Wraps an existing settings object without copying it. Changes made through this wrapper
		/// are therefore seen through every other wrapper of the same object, such as the items
		/// FirewallList returns.
		/// </summary>
		internal Firewall(PdfSigning2.FirewallSettings obj)
		{
			this.obj = obj;
		}

		/// <summary>Enables auto-detection of firewall settings from the system-wide proxy configuration.</summary>
		[DefaultValue(false)]
		public bool AutoDetect
		{
			get
			{
				try
				{
					return obj.GetAutoDetect();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetAutoDetect(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>Specifies the type of firewall in use, if any.</summary>
		[DefaultValue(FirewallTypes.fwNone)]
		public FirewallTypes FirewallType
		{
			get
			{
				try
				{
					// The inner value is an integer that is cast straight to the enum, so a number
					// with no named FirewallTypes member comes back unchanged.
					return (FirewallTypes)(obj.GetFirewallType());
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetFirewallType((Int32)value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		///<summary>The IP address or name of the firewall.</summary>
		[DefaultValue("")]
		public string Host
		{
			get
			{
				try
				{
					return obj.GetHost();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetHost(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		///<summary>A password if authentication is to be used.</summary>
		[DefaultValue("")]
		public string Password
		{
			get
			{
				try
				{
					return obj.GetPassword();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetPassword(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The transmission control protocol (TCP) port for the firewall.</summary>
		[DefaultValue(0)]
		public int Port
		{
			get
			{
				try
				{
					return obj.GetPort();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetPort(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		///<summary>A user name if authentication is to be used.</summary>
		[DefaultValue("")]
		public string User
		{
			get
			{
				try
				{
					return obj.GetUser();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetUser(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}





		public void Dispose()
		{
			// The inner object is disposed only when it implements IDisposable, but the field is
			// cleared in every case, so a second Dispose call does nothing.
			if (this.obj != null && this.obj is System.IDisposable)
				((System.IDisposable) this.obj).Dispose();
			this.obj = null;
		}

		public object Clone()
		{
			// The result wraps what the inner object's Clone returns, not this wrapper's own inner
			// object.
			return new Firewall((PdfSigning2.FirewallSettings) obj.Clone());
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps()
		{
			// Returns an empty array rather than null when the inner object is not IDescribable;
			// GetShouldSerialize answers false in that case.
			if (this.obj is PdfSigning2.IDescribable)
				return ((PdfSigning2.IDescribable)this.obj).GetDescriptiveProps();
			else
				return new string[0];
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize()
		{
			return this.obj is PdfSigning2.IDescribable && ((PdfSigning2.IDescribable)this.obj).GetShouldSerialize();
		}
	}
}
