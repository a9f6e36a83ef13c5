using UnityEngine;
using System;
using System.Threading;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Every load and save reports failure as false or null rather than throwing. Encrypted data is a
/// 16-byte IV followed by the ciphertext.
/// </summary>
public static class Persist {
	// placeholder key material
	static byte[] keyMask = new byte[32];
	static byte[] maskedKey = new byte[32];

	/// <summary>
	/// The 32-byte key is the byte-wise XOR of the two arrays, made into a new array on each call.
	/// </summary>
	internal static byte[] GetCryptoKey() {
		byte[] cryptokey = new byte[32];
		for (int i=0;i<32;i++)
			cryptokey[i] = (byte)(maskedKey[i] ^ keyMask[i]);
		return cryptokey;
	}

	public delegate bool LoadDataHandler(Stream input);
	public delegate void SaveDataHandler(Stream output);

	// Every save, waited for or not, is written one after another in the order it was made: saves running at
	// once drop one another.
	static readonly object saveLock = new object();
	/// <summary>
	/// Starts as an already-finished task, so the first queued save runs at once.
	/// </summary>
	static System.Threading.Tasks.Task<bool> lastSave = System.Threading.Tasks.Task.FromResult(true);

	static System.Threading.Tasks.Task<bool> QueueSave(string filePath, string tempPath, string backupPath, SaveDataHandler saveData, bool encrypted) {
		lock (saveLock) {
			// The continuation runs whether the earlier save succeeded or not. WriteDataWithBackup
			// catches its own exceptions, so one failure does not stop the later saves.
			lastSave = lastSave.ContinueWith(delegate { return WriteDataWithBackup(filePath, tempPath, backupPath, saveData, encrypted); });
			return lastSave;
		}
	}

	public static bool SaveDataWithBackupSync(string filePath, string tempPath, string backupPath, SaveDataHandler saveData, bool encrypted = false) {
		// Blocks the caller until this save, and every save queued before it, has finished.
		return QueueSave(filePath, tempPath, backupPath, saveData, encrypted).Result;
	}

	static bool WriteDataWithBackup(string filePath, string tempPath, string backupPath, SaveDataHandler saveData, bool encrypted) {
		try {
			// Writing to the temp file first leaves filePath whole if the write fails.
			// File.Replace needs an existing destination, so the first save moves the file
			// instead. File.Replace keeps the old copy at backupPath.
			if (SaveDataToPath(tempPath, saveData, encrypted)) {
				if (!File.Exists(filePath))
					File.Move(tempPath, filePath);
				else
					File.Replace(tempPath, filePath, backupPath);

				return true;
			}
		} catch (Exception e) {
		}
		return false;
	}

	public static bool SaveDataWithBackup(string filePath, string tempPath, string backupPath, SaveDataHandler saveData, bool encrypted = false) {
		try {
			// run the callback on this thread, then move off thread to do the actual save
			byte[] buffer;
			using (MemoryStream stream = new MemoryStream()) {
				// The callback fills a memory buffer on the calling thread. Only the file write is
				// queued.
				saveData(stream);
				buffer = stream.ToArray();
			}
			return SaveDataWithBackup(filePath, tempPath, backupPath, buffer, encrypted);
		} catch (Exception e) {
		}
		return false;
	}

	/// <summary>
	/// Returns true once the save is queued, not once it is written. A failed write is not reported
	/// here.
	/// </summary>
	public static bool SaveDataWithBackup(string filePath, string tempPath, string backupPath, byte[] buffer, bool encrypted = false) {
		SaveDataHandler saveData = delegate(Stream stream) {
			stream.Write(buffer, 0, buffer.Length);
			stream.Flush();
		};

		try {
			QueueSave(filePath, tempPath, backupPath, saveData, encrypted);
			return true;
		} catch (Exception e) {
		}
		return false;
	}

	public static byte[] EncryptBytes(byte[] buffer) {
		try {
			using (MemoryStream stream = new MemoryStream()) {
				using (RijndaelManaged cipher = new RijndaelManaged()) {
					// Write the initialization vector.
					stream.Write(cipher.IV, 0, 16);

					// Create the actual encryptor and generate the value.
					cipher.Key = GetCryptoKey();
					ICryptoTransform encryptor = cipher.CreateEncryptor(cipher.Key, cipher.IV);

					using (CryptoStream csEncrypt = new CryptoStream(stream, encryptor, CryptoStreamMode.Write)) {
						csEncrypt.Write(buffer, 0, buffer.Length);
						// Closing the CryptoStream writes the final padded block, which must
						// happen before ToArray.
						csEncrypt.Close();
					}
				}

				return stream.ToArray();
			}
		} catch (Exception e) {
		}
		return null;
	}

	public static bool SaveDataToPath(string filePath, SaveDataHandler saveData, bool encrypted = false) {
		try {
			// FileMode.Create truncates any existing file.
			using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
				if (encrypted) {
					using (RijndaelManaged cipher = new RijndaelManaged()) {
						// Write the initialization vector.
						fs.Write(cipher.IV, 0, 16);

						// Create the actual encryptor and generate the value.
						cipher.Key = GetCryptoKey();
						ICryptoTransform encryptor = cipher.CreateEncryptor(cipher.Key, cipher.IV);

						using (CryptoStream csEncrypt = new CryptoStream(fs, encryptor, CryptoStreamMode.Write)) {
							saveData (csEncrypt);
							csEncrypt.Close();
						}
					}
				} else {
					saveData(fs);
					fs.Close();
				}
			}
		} catch (Exception e) {
			// if it gets here, the save failed :(
			return false;
		}
		return true;
	}

	/// <summary>
	/// Tries the main file, then the temp file, then the backup. A temp file that loads means a
	/// save stopped before the swap, so it is promoted to the main file.
	/// </summary>
	public static bool LoadDataOrBackup(string filePath, string tempPath, string backupPath, LoadDataHandler loadData, bool encrypted = false) {
		if (LoadDataFromPath(filePath, loadData, encrypted))
			return true;
		if (LoadDataFromPath(tempPath, loadData, encrypted)) {
			// write over the file we failed to load
			try {
				if (!File.Exists(filePath))
					File.Move(tempPath, filePath);
				else
					File.Replace(tempPath, filePath, backupPath);
			} catch (Exception e) {
				// the data is loaded all the same: the next save writes the file again
			}
			return true;
		}
		if (LoadDataFromPath(backupPath, loadData, encrypted)) {
			return true;
		}
		return false;
	}

	public static bool LoadDataFromPath(string filePath, LoadDataHandler loadData, bool encrypted = false) {
		bool isLoaded = false;
		try {
			// check if the file exists
			if (!File.Exists(filePath)) {
				return false;
			}

			// load the file, passing it to the load callback
			using (FileStream fs = File.OpenRead(filePath)) {
				isLoaded = LoadDataFromStream(fs, loadData, encrypted);
			}
		} catch (Exception e) {
		}

		return isLoaded;
	}

	public static bool LoadDataFromBytes(byte[] data, LoadDataHandler loadData, bool encrypted = false) {
		bool isLoaded = false;
		try {
			// load the file, passing it to the load callback
			using (MemoryStream ms = new MemoryStream(data)) {
				isLoaded = LoadDataFromStream(ms, loadData, encrypted);
			}
		} catch (Exception e) {
		}
		return isLoaded;
	}

	public static bool LoadDataFromStream(Stream inStream, LoadDataHandler loadData, bool encrypted = false) {
		bool isLoaded = false;
		try {
			if (encrypted) {
				using (RijndaelManaged cipher = new RijndaelManaged()) {
					// Read the initialization vector.
					byte[] ivdat = new byte[16];
					// These are the 16 IV bytes written ahead of the ciphertext by SaveDataToPath
					// and EncryptBytes.
					inStream.Read(ivdat, 0, 16);

					cipher.Key = GetCryptoKey();
					cipher.IV = ivdat;
					ICryptoTransform decryptor = cipher.CreateDecryptor(cipher.Key, cipher.IV);

					using (CryptoStream csDecrypt = new CryptoStream(inStream, decryptor, CryptoStreamMode.Read)) {
						// The callback's return value is the result. A decryption or callback
						// exception gives false.
						isLoaded = loadData(csDecrypt);
						csDecrypt.Close();
					}
				}
			} else {
				isLoaded = loadData(inStream);
				inStream.Close();
			}
		} catch (Exception e) {
		}

		return isLoaded;
	}

	public static byte[] ReadAllBytes(string filePath, bool encrypted = false) {
		byte[] fileData = null;
		LoadDataFromPath(filePath, delegate(Stream input) {
			// Length throws on a stream that cannot seek, which is the case when reading through
			// the CryptoStream.
			if (!input.CanSeek) {
				// a decrypting stream has no length: take what it gives
				MemoryStream decrypted = new MemoryStream();
				input.CopyTo(decrypted);
				decrypted.Position = 0;
				input = decrypted;
			}
			byte[] bytes = new byte[input.Length - input.Position];
			// Need to use a loop to handle Android platform edge cases where Read was returning 0 if bytes
			// is large and still much unread data.
			int totalBytesRead = 0;
			do {
				int numBytesRead = input.Read(bytes, totalBytesRead, bytes.Length - totalBytesRead);
				if (numBytesRead <= 0)
					break;
				totalBytesRead += numBytesRead;
			} while (totalBytesRead < bytes.Length);
			fileData = bytes;
			return true;
		}, encrypted);
		return fileData;
	}

	public static bool WriteAllBytes(string filePath, byte[] bytes, bool encrypted = false) {
		return SaveDataToPath(filePath, delegate(Stream stream) {
			stream.Write(bytes, 0, bytes.Length);
		}, encrypted);
	}

	public static string ReadAllText(string filePath, bool encrypted = false) {
		string fileData = null;
		LoadDataFromPath(filePath, delegate(Stream input) {
			using (StreamReader reader = new StreamReader(input)) {
				fileData = reader.ReadToEnd();
			}
			return true;
		}, encrypted);
		return fileData;
	}

	public static bool WriteAllText(string filePath, string contents, bool encrypted = false) {
		return SaveDataToPath(filePath, delegate(Stream stream) {
			using (StreamWriter writer = new StreamWriter(stream)) {
				writer.Write(contents);
				writer.Flush();
			}
		}, encrypted);
	}

//something I can yield on - the read runs on the thread pool.
	public static YieldInstruction ReadAllBytesAsync(string filePath, Action<byte[]> callback, bool encrypted = false) {
		byte[] fileData = null;
		Coroutine coroutine;
		ThreadPool.QueueUserWorkItem(delegate(System.Object waiter) {
			fileData = ReadAllBytes(filePath, encrypted);
			Global.ReleaseWaiter(waiter as Semaphore);
		}, Global.CreateWaiter(delegate {
			callback(fileData);
		}, out coroutine));
		return coroutine;
	}
	public static YieldInstruction ReadAllTextAsync(string filePath, Action<string> callback, bool encrypted = false) {
		string fileData = null;
		Coroutine coroutine;
		ThreadPool.QueueUserWorkItem(delegate(System.Object waiter) {
			fileData = ReadAllText(filePath, encrypted);
			Global.ReleaseWaiter(waiter as Semaphore);
		}, Global.CreateWaiter(delegate {
			callback(fileData);
		}, out coroutine));
		return coroutine;
	}
	
	/// <summary>
	/// A length of 0, or one past the end, reads to the end of the file. For example, a 100-byte
	/// file with offset 40 and length 0 gives 60 bytes. On any error the callback gets null.
	/// </summary>
	public static YieldInstruction ReadByteRangeAsync(string filePath, int offset, int length, Action<byte[]> callback) {
		byte[] fileData = null;
		Coroutine coroutine;
		ThreadPool.QueueUserWorkItem(delegate(System.Object waiter) {
			try {
				using (FileStream fst = File.OpenRead(filePath)) {
					int actualLength = (int) fst.Length - offset;
					if (length == 0 || length > actualLength)
						length = actualLength;
					
					if (offset > 0)
						fst.Seek(offset, SeekOrigin.Begin);
					byte[] bytes = new byte[length];
					// Need to use a loop to handle Android platform edge cases where Read was returning 0 if bytes
					// is large and still much unread data.
					int totalBytesRead = 0;
					while (totalBytesRead < length) {
						int numBytesRead = fst.Read(bytes, totalBytesRead, length - totalBytesRead);
						// A zero-byte read adds nothing, and the loop then stops with a short
						// read.
						totalBytesRead += numBytesRead;
						if (numBytesRead <= 0)
							break;
					}
					fileData = bytes;
					fst.Close();
				}
			} catch {}
			// Reached even when the read throws, because the catch above is empty.
			Global.ReleaseWaiter(waiter as Semaphore);
		}, Global.CreateWaiter(delegate {
			callback(fileData);
		}, out coroutine));
		return coroutine;
	}
}
