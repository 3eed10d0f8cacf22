/*
 * Implements a time-limited trial tied to the serial number of drive C. CreateLicense writes four
 * encrypted values (installation date, last access date, allowed day count and disable flag) under
 * a current-user registry subkey whose name is the serial encrypted with itself. LicenseIsValid
 * reads them back through LoadFromRegistry, checks the dates and rewrites them with today as the
 * last access. Each value is Rijndael ciphertext in Base64, keyed from the serial by
 * PasswordDeriveBytes, and each cleartext starts with a one-character marker that loading checks
 * and strips. CreateLicense must run once before LicenseIsValid can return true.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;


namespace EvveTra.Cobalt.Configurator
{
	public class Licensing
	{
		/// <summary>
		/// The value names do not match their contents. As Save2Registry and LoadFromRegistry use
		/// them, sField1 holds the installation date, sField2 the last access date, sField3 the
		/// allowed day count and sField4 the disable flag.
		/// </summary>
		private	const string	sField1				= "Default User ID";
		private	const string	sField2				= "Password";
		private	const string	sField3				= "Last User ID";
		private	const string	sField4				= "Hint";
		private	const string	sRegistryKey		= "Identities\\";
		private	const string	sRegistryKey2		= "\\Software";
		private static readonly byte[] arrSalt		= new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
		/// <summary>
		/// Because this flag is static, the trial-over warning appears at most once per process,
		/// across all instances.
		/// </summary>
		private static bool _bMsgShown = false;

		[DllImport("kernel32.dll", EntryPoint="GetVolumeInformation")]
		private static extern long GetVolumeInformation(string PathName,StringBuilder
			VolumeNameBuffer,uint VolumeNameSize,ref uint
			VolumeSerialNumber,ref uint MaximumComponentLength,ref uint FileSystemFlags,
			StringBuilder FileSystemNameBuffer,uint FileSystemNameSize);

		public Licensing ()
		{
		}

		/// <summary>
		/// Returns true only when the values load with code 0, the disable flag is not "True" and
		/// the date checks pass. On every path through the date checks that does not throw, all
		/// four values are rewritten with today as the last access, so a failed check stores the
		/// disable flag for later calls.
		/// </summary>
		public bool LicenseIsValid	()
		{
			bool	bResult =	true;
			string	sInstallationDate;
			string	sLastAccessDate;
			string	sMaxDays;
			string	sDisable;

			switch	(LoadFromRegistry(out sInstallationDate, out sLastAccessDate, out sMaxDays, out sDisable)) {
				case	0:
					// The '$' marker has already been trimmed from sDisable, so a stored "$True"
					// or "$$True" arrives here as "True". This path returns false without
					// rewriting anything.
					if	(sDisable.ToUpper() == "TRUE")
							bResult	=	false;
					else	{try {
							//		Check the number of days and compare it to the accessed days
							int		iMaxDays		=	System.Convert.ToInt32(sMaxDays, 10);
							// A parse or conversion failure goes to the catch below, which yields
							// false without touching the registry.
							DateTime	InstallationDay	=	DateTime.Parse(sInstallationDate);
							DateTime	AccessedDay		=	DateTime.Parse(sLastAccessDate);
							TimeSpan	AccessedSpan	=	AccessedDay - InstallationDay;

							// Compares the access date stored by the previous run, not today, with
							// the installation date. Suppose the installation date is stored as
							// day D-1 and 30 days are allowed. A run that finds D+29 stored gets
							// 30 days, passes and stores D+30, and the next run gets 31 days and
							// fails.
							if	(AccessedSpan.Days	<=	iMaxDays)
									bResult	=	true;
							else	{	sDisable		=	"$True";
										bResult		=	false;
									}
							// Zero or fewer days means the installation date is today or later.
							// CreateLicense stores yesterday's date, so a new trial passes this
							// check on its first day.
							TimeSpan	InstalledSpan	=	DateTime.Today - InstallationDay;
							if	(InstalledSpan.Days	<= 0){
									sDisable		=	"$True";
									bResult			=	false;
							}else{
									// A negative span means the stored last access is later than
									// today, for example after the system clock has been set back.
									TimeSpan AccessSpan	= 	DateTime.Today - AccessedDay;
									if	(AccessSpan.Days	< 0){
										sDisable		=	"$True";
										bResult			=	false;
									}
						}
					

							// The disable value gets another '$', so "$True" is stored as
							// "$$True"; loading trims every leading marker, which gives "True" in
							// both cases. Today is written with DateTime.ToString, while
							// CreateLicense writes a short date; both forms are read back with
							// DateTime.Parse.
							string	sVol	=	GetHDDSerialNumber("c:\\");
							Save2Registry(Encrypt(sVol, sVol), Encrypt("!"+sInstallationDate, sVol), Encrypt("@"+DateTime.Today.ToString(), sVol), Encrypt("#"+sMaxDays, sVol), Encrypt("$"+sDisable, sVol));
					} catch {
							bResult	=	false;
					}
					}
					break;
				case	1:
					bResult	=	false;
					break;
				default:
					bResult	=	false;
					break;
			}

			// Every false result, including a missing or altered store, shows the same trial-over
			// warning.
			if	(bResult	==	false	&&	_bMsgShown	==	false) {
				MessageBox.Show("The trial period of Cobalt is over. Please consult licensing.example to buy a key.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				_bMsgShown  =	true;
			}
			return bResult;
		}

		/// <summary>
		/// Creates the trial entries in the registry when none are found
		/// or they could not be read.
		/// </summary>
		public bool CreateLicense	()
		{
			string	sInstallationDate;
			string	sLastAccessDate;
			string	sMaxDays;
			string	sDisable;

			// Code 2 (no subkey) falls through to code 3 (exception while loading), and both
			// create a fresh trial. Codes 0 and 1 reach default and return true without writing,
			// so an inconsistent store is left unchanged.
			switch	(LoadFromRegistry(out sInstallationDate, out sLastAccessDate, out sMaxDays, out sDisable)) {
				case	2: //	First Run
								
				case	3:	//	Unknown error
							string	sHDDSerialNumber	=	GetHDDSerialNumber("c:\\");
							if	(sHDDSerialNumber == string.Empty)
								return false;
							else {
								string	sVol					=	sHDDSerialNumber;
								// Both dates are set to yesterday so that LicenseIsValid's check
								// that the installation date lies before today holds on the first
								// day.
								string	TodayDate				=	(DateTime.Now.Subtract(new TimeSpan(1,0,0,0))).ToShortDateString();

								string	sInstallationDateClear 	=	"!"+TodayDate;
								string	sToday					=	Encrypt(sInstallationDateClear, sVol);
								string	s1stDate				=	Encrypt("@"+TodayDate, sVol);
								string	sMax					=	Encrypt("#30", sVol);
								string	sDisabled				=	Encrypt("$False", sVol);;

								//	CREATE THE KEYS

								if	(Save2Registry(Encrypt(sHDDSerialNumber, sHDDSerialNumber), sToday, s1stDate, sMax, sDisabled)	==	false)
									return false;
								else	
									return true;
							}
				default:	//	All thing is OK
							return true;
			}
		}

		/// <summary>
		/// Return
		///     0	-	All OK
		///     1	-	System inconsistency. A registry value is missing or has been modified.
		///     2	-	No registry key found.
		///     3   -	Unknown error.
		/// </summary>
		private int LoadFromRegistry(out string sInstallationDate, out string sLastAccessDate, out string sMaxDays, out string sDisable)
		{
			int	  iResult			=	0;
			sInstallationDate		=	"";
			sLastAccessDate			=	"";
			sMaxDays				=	"";	
			sDisable				=	"";
			// Any exception from encryption, Base64 decoding or decryption becomes code 3 in the
			// catch at the end.
			try {
				string	sCipherKey		=	GetHDDSerialNumber("c:\\");
				// Encrypt gives the same output for the same password and text, so encrypting the
				// serial with itself reproduces the subkey name that CreateLicense passed to
				// Save2Registry. On another volume the serial differs, the subkey is not found and
				// the result is 2.
				RegistryKey	myRegKey		=	Registry.CurrentUser.OpenSubKey(sRegistryKey+Encrypt(sCipherKey, sCipherKey)+sRegistryKey2);
				if	(myRegKey != null) {
					string		sTmpInstallationDate	=	(string)myRegKey.GetValue(sField1);
					string		sTmpLastAccessDate		=	(string)myRegKey.GetValue(sField2);
					string		sTmpMaxDays				=	(string)myRegKey.GetValue(sField3);	;
					string		sTmpDisable				=	(string)myRegKey.GetValue(sField4);	;
					// GetValue returns null for an absent value, and a single absent value is
					// enough for code 1.
					iResult		=	sTmpInstallationDate	==	null	||
									sTmpLastAccessDate		==	null	||
									sTmpMaxDays				==	null	||
									sTmpDisable				==	null	?	1									:	0;
					if	(iResult == 0) {
						string	sTmpInstallationDateClear	=	Decrypt(sTmpInstallationDate,	sCipherKey);
						string	sTmpLastAccessDateClear		=	Decrypt(sTmpLastAccessDate,	sCipherKey);
						string	sTmpMaxDaysClear			=	Decrypt(sTmpMaxDays,		sCipherKey);
						string	sTmpDisableClear			=	Decrypt(sTmpDisable,		sCipherKey);
						// IndexOf with start 0 and count 1 tests only the first character, so each
						// cleartext must begin with its own marker. A value that belongs to a
						// different field fails here.
						if	(sTmpInstallationDateClear.IndexOf('!',0,1)	!=	-1 && 
							 sTmpLastAccessDateClear.IndexOf('@',0,1)		!=	-1 &&
							 sTmpMaxDaysClear.IndexOf('#',0,1)				!=	-1 &&
							 sTmpDisableClear.IndexOf('$',0,1)				!=	-1
							) {
							// Trim removes any of the four markers from both ends of the string,
							// so repeated leading markers such as "$$" are all stripped.
							char[]	Trims				=	new char[]{'!', '@', '#', '$'};
									sInstallationDate	=	sTmpInstallationDateClear.Trim(Trims);
									sLastAccessDate		=	sTmpLastAccessDateClear.Trim(Trims);
									sMaxDays			=	sTmpMaxDaysClear.Trim(Trims);
									sDisable			=	sTmpDisableClear.Trim(Trims);
						}else
							iResult		=	1;
					}

					myRegKey.Close();
				}else
					iResult		=	2;
			}catch{
				iResult			=	3;
			}
			return iResult;
		}

		private bool Save2Registry(string sVol, string sToday, string s1stDate, string sMax, string sDisable)
		{
			bool		bResult		=	true;

            try {
				// sVol is already the encrypted subkey name. CreateSubKey opens the subkey when it
				// exists, so each call overwrites all four values.
				RegistryKey	myRegKey	=	Registry.CurrentUser.CreateSubKey(sRegistryKey+sVol+sRegistryKey2);
				if   (myRegKey  !=  null){
					myRegKey.SetValue(sField1, sToday);
					myRegKey.SetValue(sField2, s1stDate);
					myRegKey.SetValue(sField3, sMax);
					myRegKey.SetValue(sField4, sDisable);
					myRegKey.Close();
				}
			}catch{
				bResult		=	false;
			}
		
			return bResult;
		}
		/// <summary> 
		/// This function returns the serial number in Hex format
		/// In case of error this function return an empty string
		/// </summary> 
		private string GetHDDSerialNumber(string sPath) 
		{ 
			uint SerialNo = 0; 
			uint MaxComponentLength = 0;
			uint FileSystemFlags = 0; 
			StringBuilder sbFileSystemName = new StringBuilder(256); 
			StringBuilder sbVolumeName = new StringBuilder(256); 

			long Res=GetVolumeInformation(sPath.Trim(),sbVolumeName,256,ref SerialNo,ref MaxComponentLength,ref FileSystemFlags,sbFileSystemName,256); 
			// Formats the volume serial as lowercase hex without leading zeros, so 0x00A1B2C3
			// becomes "a1b2c3". A failed call returns an empty string.
			return (Res != 0)	?	SerialNo.ToString("x")	:	string.Empty;
		}

		/// <summary>
		/// Rijndael.Create with a 32-byte key and a 16-byte IV uses a 256-bit key and a 128-bit
		/// block, in CBC mode with PKCS7 padding by default.
		/// </summary>
		private byte[] Encrypt(byte[] arrClearData, byte[] arrKey, byte[] IV)
		{
			MemoryStream		mstrm		=	new MemoryStream();
			Rijndael			cSP			=	Rijndael.Create();
			cSP.Key							=	arrKey;
			cSP.IV							=	IV;
			CryptoStream		crstrm		=	new CryptoStream(mstrm, cSP.CreateEncryptor(), CryptoStreamMode.Write);
			crstrm.Write(arrClearData, 0, arrClearData.Length); 
			// Closing the CryptoStream writes the final padded block; reading the MemoryStream
			// before this would miss that block.
			crstrm.Close();
			byte[]				arrEncrypt		= mstrm.ToArray();
			return	arrEncrypt;
		}
		private string Encrypt(string sClearText, string sPassword)
		{
			byte[] arrClearData 			= System.Text.Encoding.Unicode.GetBytes( sClearText );
			PasswordDeriveBytes	pdb			=	new PasswordDeriveBytes( sPassword, arrSalt );
			// The key and IV come from consecutive GetBytes calls on one PasswordDeriveBytes, key
			// first. Each Decrypt overload draws them in the same order, and that order is what
			// lets decryption reproduce them.
			byte[] arrEncryptData			=	Encrypt(arrClearData, pdb.GetBytes(32), pdb.GetBytes(16));
			return Convert.ToBase64String( arrEncryptData );
		}
		private byte[] Encrypt(byte[] arrClearData, string sPassword)
		{
			PasswordDeriveBytes	pdb			=	new PasswordDeriveBytes( sPassword, arrSalt );
			return Encrypt(arrClearData, pdb.GetBytes(32), pdb.GetBytes(16));
		}
		private void Encrypt(string sFileIn, string sFileOut, string sPassword)
		{
			// Create the file streams to handle the input and output files.
			FileStream fin		=	new FileStream(sFileIn, FileMode.Open, FileAccess.Read);
			FileStream fout		=	new FileStream(sFileOut, FileMode.OpenOrCreate, FileAccess.Write);

			// Create variables to help with read and write.
			PasswordDeriveBytes	pdb			=	new PasswordDeriveBytes( sPassword, arrSalt );
			Rijndael			cSP			=	Rijndael.Create();
			cSP.Key							=	pdb.GetBytes(32);
			cSP.IV							=	pdb.GetBytes(16);
			// Use RijndaelManaged to encrypt the data.
			CryptoStream	cStream			=	new CryptoStream(fout, cSP.CreateEncryptor(), CryptoStreamMode.Write);

			int		iBlockSize				=	4096;
			byte[]	arrData					=	new byte[iBlockSize];
			int		iReads;
			// Read from the input file,then encrypt and write to the output file.
			do {
				// Reads at most 4096 bytes per pass until Read returns 0, so the last pass writes
				// zero bytes. Closing cStream flushes the final block and also closes fout.
				iReads					=	fin.Read(arrData, 0, iBlockSize);
				cStream.Write(arrData, 0, iReads);
			}while	(iReads	!=	0);

			// Close both files.
			cStream.Close();
			fin.Close();
		}
	  
		/// <summary>
		/// A wrong key or altered ciphertext normally makes Close throw a CryptographicException
		/// over the padding; in LoadFromRegistry that becomes code 3.
		/// </summary>
		private byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
		{
			MemoryStream	mstrm		=	new MemoryStream();
			Rijndael        cSP			=   Rijndael.Create();
			cSP.Key						=   Key;
			cSP.IV						=   IV;
			CryptoStream    crstrm		=   new CryptoStream(mstrm, cSP.CreateDecryptor(), CryptoStreamMode.Write);
			crstrm.Write(cipherData, 0, cipherData.Length);
			crstrm.Close();
			byte[]  arrClearData		=   mstrm.ToArray();
			return  arrClearData;
		}
		private string Decrypt(string cipherText, string sPassword)
		{
			// Invalid Base64 throws a FormatException. Encoding.Unicode is UTF-16, the same
			// encoding Encrypt used.
			byte[]	arrCipher					=	Convert.FromBase64String(cipherText);
			PasswordDeriveBytes	pdb				=	new PasswordDeriveBytes( sPassword, arrSalt );
			byte[]	arrClearData				=	this.Decrypt(arrCipher, pdb.GetBytes(32), pdb.GetBytes(16));
			return System.Text.Encoding.Unicode.GetString(arrClearData);
		}

		/// <summary>
		/// Derives the key and IV the same way as the string overload, but returns raw bytes with
		/// no Base64 or text decoding.
		/// </summary>
		private byte[] Decrypt(byte[] cipherData, string sPassword)
		{
			PasswordDeriveBytes	pdb			=	new PasswordDeriveBytes( sPassword, arrSalt );
			return this.Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
		}
		private void Decrypt(string sFileIn, string sFileOut, string sPassword)
		{
			// Works like the file Encrypt: it reads 4096-byte blocks through a decrypting
			// CryptoStream, whose Close flushes the last block and closes fout.
			FileStream   fin		=	new FileStream(sFileIn, FileMode.Open, FileAccess.Read);
			FileStream   fout		=	new FileStream(sFileOut, FileMode.OpenOrCreate, FileAccess.Write);

			PasswordDeriveBytes	pdb		=	new PasswordDeriveBytes( sPassword, arrSalt );
			Rijndael		cSP			=	Rijndael.Create();
			cSP.Key						=	pdb.GetBytes(32);
			cSP.IV						=	pdb.GetBytes(16);
			// Use Rijndael to decrypt the data.
			CryptoStream    cStream		= new CryptoStream(fout, cSP.CreateDecryptor(), CryptoStreamMode.Write);

			int		iBlockSize				=	4096;
			byte[]	arrData					=	new byte[iBlockSize];
			int		iReads					=	0;

			// Read from the input file, then decrypt and write to the output file;
			do {
				iReads						= fin.Read(arrData, 0, iBlockSize);
				cStream.Write(arrData, 0, iReads);
			}while	(iReads	!=	0);

			// Close both files.
			cStream.Close();
			fin.Close();
		}

	}
}
