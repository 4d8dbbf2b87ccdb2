/*
 * Turns a framed byte stream into a plain byte array: after a three-byte header it reads one flags
 * byte, inverts it, and by its bits DES-decrypts and then Deflate-inflates the rest, or returns
 * the rest unchanged. Both stages write into shared static buffers, so DecodeSynchronized runs the
 * decode under one lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace App.Analysis
{
	internal class PayloadDecoder
	{
		/// <summary>
		/// Guards the two static buffers below, which each decode stage clears and refills.
		/// </summary>
		private static readonly object syncRoot;
		private static readonly MemoryStream decryptBuffer;
		private static readonly MemoryStream inflateBuffer;

		static PayloadDecoder() {
			decryptBuffer = new MemoryStream( 0 );
			inflateBuffer = new MemoryStream( 0 );
			syncRoot = new object();
		}

		/// <summary>
		/// Parses the 16 hex digits after "PublicKeyToken=" in the assembly's full name into 8
		/// bytes, most significant first on a little-endian machine; for example "0123456789abcdef"
		/// yields 01 23 45 67 89 ab cd ef. It returns null when the token is absent, "null" or
		/// unparsable.
		/// </summary>
		private static byte[] GetPublicKeyToken( Assembly assembly ) {
			try {
				String fullName = assembly.FullName;
				int index = fullName.IndexOf( "PublicKeyToken=" );
				if ( index < 0 ) {
					index = fullName.IndexOf( "publickeytoken=" );
				}
				if ( index < 0 ) {
					return null;
				}
				// 15 is the length of "PublicKeyToken=", so index now points at the first token
				// character.
				index += 15;
				if ( fullName[ index ] == 'n' || fullName[ index ] == 'N' ) {
					return null; // PublicKeyToken=null
				}
				String tokenText = fullName.Substring( index, 16 );
				long token = Int64.Parse( tokenText, NumberStyles.HexNumber );
				byte[] tokenBytes = BitConverter.GetBytes( token );
				Array.Reverse( tokenBytes );
				return tokenBytes;
			} catch {
			}
			return null;
		}

		internal static byte[] DecodeSynchronized( Stream stream ) {
			byte[] result;
			lock ( syncRoot ) {
				result = DecodeStream( 97L, stream );
			}
			return result;
		}

		/// <summary>
		/// The version argument is not used; on any exception DecodeStream is called again without
		/// taking the lock.
		/// </summary>
		internal static byte[] DecodeOrFallback( long version, Stream stream ) {
			try {
				return DecodeSynchronized( stream );
			} catch {
				return DecodeStream( 97L, stream );
			}
		}

		internal static byte[] DecodeStream( long version, Object source ) {
			Stream input = source as Stream;
			Stream current = input;
			MemoryStream decoded = null;
			// Runs three times (i = 1 to 3), discarding the header bytes.
			for ( int i = 1; i < 4; i++ ) {
				input.ReadByte();
			}
			ushort flags = (ushort)input.ReadByte();
			// Bit 2 selects decryption and bit 8 selects inflation; with both set, decryption runs
			// first.
			flags = (ushort)~flags;
			if ( ( flags & 2 ) != 0 ) {
				DESCryptoServiceProvider des = new DESCryptoServiceProvider();
				byte[] iv = new byte[ 8 ];
				// When encrypted, the layout after the flags is an 8-byte IV, an 8-byte key, then
				// ciphertext to the end of the stream.
				input.Read( iv, 0, 8 );
				des.IV = iv;
				byte[] key = new byte[ 8 ];
				input.Read( key, 0, 8 );
				bool blankKey = true;
				foreach ( byte b in key ) {
					if ( b != 0 ) {
						blankKey = false;
						break;
					}
				}
				// An all-zero key is replaced by the executing assembly's public key token.
				if ( blankKey ) {
					key = GetPublicKeyToken( Assembly.GetExecutingAssembly() );
				}
				des.Key = key;
				decryptBuffer.SetLength( 0 );
				ICryptoTransform decryptor = des.CreateDecryptor();
				int inputBlockSize = decryptor.InputBlockSize;
				byte[] outputBlock = new Byte[ decryptor.OutputBlockSize ];
				byte[] inputBlock = new Byte[ decryptor.InputBlockSize ];
				int position = (int)input.Position;
				int written;
				// Whole blocks go through the loop only while more than one block remains, leaving
				// the tail for TransformFinalBlock. With 8-byte blocks and 20 bytes left, two
				// blocks loop and the last 4 go to the final call.
				while ( position + inputBlockSize < input.Length ) {
					input.Read( inputBlock, 0, inputBlockSize );
					written = decryptor.TransformBlock( inputBlock, 0, inputBlockSize, outputBlock, 0 );
					decryptBuffer.Write( outputBlock, 0, written );
					position += inputBlockSize;
				}
				input.Read( inputBlock, 0, (int)( input.Length - position ) );
				byte[] finalBlock = decryptor.TransformFinalBlock( inputBlock, 0, (int)( input.Length - position ) );
				decryptBuffer.Write( finalBlock, 0, finalBlock.Length );
				// Rewinds so the inflate stage reads the decrypted bytes from the start.
				current = decryptBuffer;
				current.Position = 0;
				decoded = decryptBuffer;
			}
			if ( ( flags & 8 ) != 0 ) {
				inflateBuffer.SetLength( 0 );
				// Reads from the decrypted buffer or the original input in 1000-byte chunks until
				// Read returns 0.
				DeflateStream inflater = new DeflateStream( current, CompressionMode.Decompress );
				int bufferSize = 1000;
				int read;
				byte[] buffer = new Byte[ bufferSize ];
				do {
					read = inflater.Read( buffer, 0, bufferSize );
					if ( read > 0 ) {
						inflateBuffer.Write( buffer, 0, read );
					}
				} while ( read > 0 );
				decoded = inflateBuffer;
			}
			if ( decoded != null ) {
				return decoded.ToArray();
			}
			// With neither flag set, the bytes after the flags byte are returned as they are.
			byte[] remaining = new byte[ input.Length - input.Position ];
			input.Read( remaining, 0, remaining.Length );
			return remaining;
		}
	}
}
