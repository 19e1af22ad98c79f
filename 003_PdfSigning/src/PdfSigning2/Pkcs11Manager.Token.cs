using System;
using System.Collections;
using System.Runtime.InteropServices;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// The Cryptoki plumbing the rest of Pkcs11Manager calls: loading and unloading the library,
	/// the slot list, object search, attribute reads, signing, and the token descriptor written
	/// into Certificate2 store data.
	/// </summary>
	partial class Pkcs11Manager
	{
		// C_FindObjectsFinal ends a search; without it the next C_FindObjectsInit fails with
		// CKR_OPERATION_ACTIVE.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int FindObjectsFinalDelegate(IntPtr hSession);

		private FindObjectsFinalDelegate findObjectsFinalFunction;

		private const int AttributeSensitive = 0x00000011; // CKR_ATTRIBUTE_SENSITIVE
		private const int AttributeTypeInvalid = 0x00000012; // CKR_ATTRIBUTE_TYPE_INVALID

		private T BindFunction<T>(string name) where T : class
		{
			IntPtr pointer;
			if (!NativeLibrary.TryGetExport(libraryHandle, name, out pointer) || pointer == IntPtr.Zero)
				return null;
			return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
		}

		// Loads the library at dllPath, binds the C_* entry points and calls C_Initialize. A
		// library already loaded is released first.
		internal void OpenLibrary()
		{
			CloseLibrary();
			if (StringHelper.IsNullOrEmptyText(dllPath))
				return;
			libraryHandle = LoadNativeLibrary(dllPath);
			initializeFunction = BindFunction<InitializeDelegate>("C_Initialize");
			finalizeFunction = BindFunction<FinalizeDelegate>("C_Finalize");
			getSlotListFunction = BindFunction<GetSlotListDelegate>("C_GetSlotList");
			getSlotInfoFunction = BindFunction<GetSlotInfoDelegate>("C_GetSlotInfo");
			getTokenInfoFunction = BindFunction<GetTokenInfoDelegate>("C_GetTokenInfo");
			openSessionFunction = BindFunction<OpenSessionDelegate>("C_OpenSession");
			closeSessionFunction = BindFunction<CloseSessionDelegate>("C_CloseSession");
			loginFunction = BindFunction<LoginDelegate>("C_Login");
			logoutFunction = BindFunction<LogoutDelegate>("C_Logout");
			findObjectsInitFunction = BindFunction<FindObjectsInitDelegate>("C_FindObjectsInit");
			findObjectsFunction = BindFunction<FindObjectsDelegate>("C_FindObjects");
			findObjectsFinalFunction = BindFunction<FindObjectsFinalDelegate>("C_FindObjectsFinal");
			cancelOperationFunction = BindFunction<CancelOperationDelegate>("C_CancelFunction");
			encryptInitFunction = BindFunction<EncryptInitDelegate>("C_EncryptInit");
			encryptFunction = BindFunction<EncryptDelegate>("C_Encrypt");
			encryptUpdateFunction = BindFunction<EncryptUpdateDelegate>("C_EncryptUpdate");
			decryptInitFunction = BindFunction<DecryptInitDelegate>("C_DecryptInit");
			decryptFunction = BindFunction<DecryptDelegate>("C_Decrypt");
			decryptUpdateFunction = BindFunction<DecryptUpdateDelegate>("C_DecryptUpdate");
			signInitFunction = BindFunction<SignInitDelegate>("C_SignInit");
			signFunction = BindFunction<SignDelegate>("C_Sign");
			verifyInitFunction = BindFunction<VerifyInitDelegate>("C_VerifyInit");
			verifyFunction = BindFunction<VerifyDelegate>("C_Verify");
			wrapKeyFunction = BindFunction<WrapKeyDelegate>("C_WrapKey");
			unwrapKeyFunction = BindFunction<UnwrapKeyDelegate>("C_UnwrapKey");
			getAttributeFunction = BindFunction<GetAttributeDelegate>("C_GetAttributeValue");
			destroyObjectFunction = BindFunction<DestroyObjectDelegate>("C_DestroyObject");
			generateKeyPairFunction = BindFunction<GenerateKeyPairDelegate>("C_GenerateKeyPair");
			createObjectFunction = BindFunction<CreateObjectDelegate>("C_CreateObject");
			waitForSlotEventFunction = BindFunction<WaitForSlotEventDelegate>("C_WaitForSlotEvent");
			if (initializeFunction == null)
				throw new EngineException(ErrorCode, "The library " + dllPath + " does not export C_Initialize.");
			int result = initializeFunction(IntPtr.Zero);
			if (result != CryptokiAlreadyInitialized)
				CheckResult(result, "C_Initialize");
		}

		// Closes the session, finalizes and frees the library. Safe to call when nothing is
		// loaded; errors from the token are ignored because this is the cleanup path.
		internal void CloseLibrary()
		{
			if (IsWatching())
				SetWatching(false);
			if (libraryHandle == IntPtr.Zero)
				return;
			try
			{
				if (sessionHandle != IntPtr.Zero && closeSessionFunction != null)
					closeSessionFunction(sessionHandle);
				if (finalizeFunction != null)
					finalizeFunction(IntPtr.Zero);
			}
			catch (Exception)
			{
			}
			sessionHandle = IntPtr.Zero;
			loggedIn = false;
			FreeNativeLibrary(libraryHandle);
			libraryHandle = IntPtr.Zero;
			slots.Clear();
		}

		// Refills slots from C_GetSlotList / C_GetSlotInfo / C_GetTokenInfo.
		internal void RefreshSlots()
		{
			CheckDllPath();
			slots.Clear();
			IntPtr count = IntPtr.Zero;
			CheckResult(getSlotListFunction(false, null, ref count), "C_GetSlotList");
			if (count == IntPtr.Zero)
				return;
			int width = IsLongEightBytes() ? 2 : 1;
			uint[] slotList = new uint[(int)count * width];
			CheckResult(getSlotListFunction(false, slotList, ref count), "C_GetSlotList");
			for (int i = 0; i < (int)count; i++)
			{
				SlotInfo slotInfo;
				TokenInfo tokenInfo;
				bool hasToken = ReadSlot(new IntPtr(slotList[i * width]), out slotInfo, out tokenInfo);
				slots.Add(new DeviceEntry((int)slotList[i * width],
					hasToken ? TrimField(tokenInfo.Label) : "",
					TrimField(slotInfo.Description),
					hasToken,
					hasToken ? TrimField(tokenInfo.Model) : "",
					hasToken ? TrimField(tokenInfo.Manufacturer) : TrimField(slotInfo.ManufacturerId),
					hasToken ? TrimField(tokenInfo.SerialNumber) : "",
					slotInfo.Flags));
			}
		}

		// Reads the slot information, and the token information when a token is present.
		private bool ReadSlot(IntPtr slotId, out SlotInfo slotInfo, out TokenInfo tokenInfo)
		{
			tokenInfo = new TokenInfo();
			IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SlotInfo)));
			try
			{
				CheckResult(getSlotInfoFunction(slotId, buffer), "C_GetSlotInfo");
				slotInfo = (SlotInfo)Marshal.PtrToStructure(buffer, typeof(SlotInfo));
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
			if ((slotInfo.Flags & TokenPresentFlag) == 0 || getTokenInfoFunction == null)
				return false;
			buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TokenInfo)));
			try
			{
				if (getTokenInfoFunction(slotId, buffer) != ResultOk)
					return false;
				tokenInfo = (TokenInfo)Marshal.PtrToStructure(buffer, typeof(TokenInfo));
				return true;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		// Cryptoki text fields are blank-padded and not NUL-terminated.
		private static string TrimField(byte[] field)
		{
			return field == null ? "" : StringHelper.BytesAsText(field).TrimEnd(' ', '\0');
		}

		// Returns the handles of all objects matching the template (C_FindObjectsInit /
		// C_FindObjects / C_FindObjectsFinal).
		internal ulong[] FindObjects(Pkcs11Attribute[] template)
		{
			CheckDllPath();
			if (!loggedIn)
				throw new EngineException(202, "Please login first.");
			IntPtr templatePointer = AttributesToPointer(template);
			System.Collections.Generic.List<ulong> found = new System.Collections.Generic.List<ulong>();
			try
			{
				CheckResult(findObjectsInitFunction(sessionHandle, templatePointer, new IntPtr(template.Length)), "C_FindObjectsInit");
				try
				{
					IntPtr[] batch = new IntPtr[32];
					while (true)
					{
						IntPtr returned = IntPtr.Zero;
						CheckResult(findObjectsFunction(sessionHandle, batch, new IntPtr(batch.Length), ref returned), "C_FindObjects");
						int n = (int)returned;
						if (n <= 0)
							break;
						for (int i = 0; i < n; i++)
							found.Add((ulong)batch[i].ToInt64());
					}
				}
				finally
				{
					if (findObjectsFinalFunction != null)
						findObjectsFinalFunction(sessionHandle);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(templatePointer);
			}
			return found.ToArray();
		}

		// Reads the given attribute types of an object. Two C_GetAttributeValue calls: the first
		// gets the lengths, the second the values. An attribute the object lacks or keeps
		// sensitive comes back with length 0 and a null value. Release the result with FreeAttributes.
		internal Pkcs11Attribute[] ReadAttributes(ulong handle, int[] attributeTypes)
		{
			Pkcs11Attribute[] template = new Pkcs11Attribute[attributeTypes.Length];
			for (int i = 0; i < attributeTypes.Length; i++)
				template[i] = CreateAttribute(attributeTypes[i], null);
			IntPtr objectHandle = new IntPtr((long)handle);
			IntPtr buffer = AttributesToPointer(template);
			try
			{
				int result = getAttributeFunction(sessionHandle, objectHandle, buffer, new IntPtr(template.Length));
				if (result != AttributeSensitive && result != AttributeTypeInvalid)
					CheckResult(result, "C_GetAttributeValue");
				template = PointerToAttributes(buffer, template.Length);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
			for (int i = 0; i < template.Length; i++)
			{
				template[i].AttributeValue = IntPtr.Zero;
				if (template[i].AttributeLength > 0)
					template[i].AttributeValue = Marshal.AllocHGlobal(template[i].AttributeLength);
				else
					template[i].AttributeLength = 0;
			}
			buffer = AttributesToPointer(template);
			try
			{
				int result = getAttributeFunction(sessionHandle, objectHandle, buffer, new IntPtr(template.Length));
				if (result != AttributeSensitive && result != AttributeTypeInvalid)
				{
					FreeAttributes(template);
					CheckResult(result, "C_GetAttributeValue");
				}
				Pkcs11Attribute[] filled = PointerToAttributes(buffer, template.Length);
				for (int i = 0; i < filled.Length; i++)
				{
					if (filled[i].AttributeLength < 0)
						filled[i].AttributeLength = 0;
				}
				return filled;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		// Frees the unmanaged value buffers of a template built by CreateAttribute or ReadAttributes.
		internal void FreeAttributes(Pkcs11Attribute[] attributes)
		{
			for (int i = 0; i < attributes.Length; i++)
			{
				if (attributes[i].AttributeValue != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(attributes[i].AttributeValue);
					attributes[i].AttributeValue = IntPtr.Zero;
				}
			}
		}

		// Finds the first key object of the given class (CKA_CLASS value bytes) by id, then by
		// subject, then by label; 0 (CK_INVALID_HANDLE) when none matches.
		private ulong FindKeyObject(byte[] objectClass, byte[] id, byte[] subject, byte[] label)
		{
			int[] searchTypes = new int[] { IdAttribute, SubjectAttribute, LabelAttribute };
			byte[][] searchValues = new byte[][] { id, subject, label };
			for (int i = 0; i < searchTypes.Length; i++)
			{
				if (searchValues[i] == null || searchValues[i].Length == 0)
					continue;
				Pkcs11Attribute[] template = null;
				try
				{
					template = new Pkcs11Attribute[3];
					template[0] = CreateAttribute(ClassAttribute, objectClass);
					template[1] = CreateAttribute(TokenAttribute, new byte[] { 1 });
					template[2] = CreateAttribute(searchTypes[i], searchValues[i]);
					ulong[] handles = FindObjects(template);
					if (handles.Length > 0)
						return handles[0];
				}
				finally
				{
					if (template != null)
						FreeAttributes(template);
				}
			}
			return 0;
		}

		// Completes the key entry with the library path and the current slot's slot and token
		// fields, and returns it as PKCS#11 store data (see Pkcs11Store) for a Certificate2 of
		// store type 20.
		private string ExportStoreData(Hashtable storeAttributes)
		{
			SlotInfo slotInfo;
			TokenInfo tokenInfo;
			bool hasToken = ReadSlot(currentSlot, out slotInfo, out tokenInfo);
			if (!hasToken)
			{
				tokenInfo.Label = new byte[0];
				tokenInfo.Manufacturer = new byte[0];
				tokenInfo.Model = new byte[0];
				tokenInfo.SerialNumber = new byte[0];
			}
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.DllPathKey, dllPath);
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.SlotIdKey, currentSlot.ToInt32());
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.SlotDescriptionKey, slotInfo.Description ?? new byte[0]);
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.ManufacturerIdKey, slotInfo.ManufacturerId ?? new byte[0]);
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.HardwareVersionKey, VersionBytes(slotInfo.HardwareVersion));
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.FirmwareVersionKey, VersionBytes(slotInfo.FirmwareVersion));
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.TokenLabelKey, tokenInfo.Label);
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.TokenManufacturerIdKey, tokenInfo.Manufacturer);
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.TokenModelKey, tokenInfo.Model);
			SystemUtilities.SetSynchronized(storeAttributes, Pkcs11Store.SerialNumberKey, tokenInfo.SerialNumber);
			Pkcs11Store store = new Pkcs11Store();
			store.Attributes = storeAttributes;
			return store.ExportAsPem("");
		}

		private static byte[] VersionBytes(VersionInfo version)
		{
			byte major = (version.Major != null && version.Major.Length > 0) ? version.Major[0] : (byte)0;
			byte minor = (version.Minor != null && version.Minor.Length > 0) ? version.Minor[0] : (byte)0;
			return new byte[] { major, minor };
		}

		// Opens the token a PKCS#11 certificate came from (library, slot, PIN), reads its objects
		// and makes the entry with the certificate's key id the current key.
		private void SelectCertificateKey(Hashtable storeAttributes, string pin)
		{
			SetDllPath((string)SystemUtilities.GetSynchronized(storeAttributes, Pkcs11Store.DllPathKey));
			SetSlotId((int)SystemUtilities.GetSynchronized(storeAttributes, Pkcs11Store.SlotIdKey));
			Login(pin ?? "");
			LoadCertificates();
			byte[] keyId = (byte[])SystemUtilities.GetSynchronized(storeAttributes, Pkcs11Store.KeyIdKey);
			for (int i = 0; i < certificates.Count; i++)
			{
				byte[] candidate = (byte[])SystemUtilities.GetSynchronized(((Certificate2)certificates.ItemAt(i)).GetStoreAttributes(), Pkcs11Store.KeyIdKey);
				if (candidate != null && keyId != null && StructuralComparisons.StructuralEqualityComparer.Equals(candidate, keyId))
				{
					keyIndex = i;
					return;
				}
			}
			throw new EngineException(202, "The certificate's key was not found on the token.");
		}

		// Signs dataToSign with the current key's private key, using profileCode as the
		// mechanism and algorithmParameter as its parameter; the signature lands in
		// signatureBytes.
		public void Sign()
		{
			CheckDllPath();
			if (!loggedIn)
				throw new EngineException(202, "Please login first.");
			ulong key = GetPrivateKeyHandle(keyIndex < 0 ? 0 : keyIndex);
			Pkcs11Buffer mechanism = CreateBuffer(profileCode, algorithmParameter);
			IntPtr mechanismPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Pkcs11Buffer)));
			try
			{
				Marshal.StructureToPtr(mechanism, mechanismPointer, false);
				CheckResult(signInitFunction(sessionHandle, mechanismPointer, new IntPtr((long)key)), "C_SignInit");
				IntPtr signatureLength = IntPtr.Zero;
				CheckResult(signFunction(sessionHandle, dataToSign, new IntPtr(dataToSign.Length), IntPtr.Zero, ref signatureLength), "C_Sign");
				IntPtr signature = Marshal.AllocHGlobal(Math.Max(1, (int)signatureLength));
				try
				{
					CheckResult(signFunction(sessionHandle, dataToSign, new IntPtr(dataToSign.Length), signature, ref signatureLength), "C_Sign");
					signatureBytes = new byte[(int)signatureLength];
					Marshal.Copy(signature, signatureBytes, 0, signatureBytes.Length);
				}
				finally
				{
					Marshal.FreeHGlobal(signature);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(mechanismPointer);
				if (mechanism.BufferPointer != IntPtr.Zero)
					Marshal.FreeHGlobal(mechanism.BufferPointer);
			}
		}
	}
}
