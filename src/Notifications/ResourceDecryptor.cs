/*
 * Turns a resource stream into a byte array. DecodeStream reads a format byte and skips three
 * more. It may then DES-decrypt the rest into a static buffer and may inflate the result into a
 * second static buffer, returning whichever ran last, or else the raw remainder. ReadResource goes
 * through a lock because both buffers are shared across calls; if that path throws
 * HostProtectionException, it decodes without the lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Notifications {
internal class ResourceDecryptor
	{
	private static readonly object syncRoot;
	private static readonly int decryptCapacity;
	private static readonly int inflateCapacity;
	private static readonly System.IO.MemoryStream decryptBuffer;
	private static readonly System.IO.MemoryStream inflateBuffer;
    
	static ResourceDecryptor()
		{
		decryptBuffer = null;
		inflateBuffer = null;
		decryptCapacity = int.MaxValue;
		inflateCapacity = int.MinValue;
		decryptBuffer = new System.IO.MemoryStream( 0 );
		inflateBuffer = new System.IO.MemoryStream( 0 );
		syncRoot = new object();
		}

	/// <summary>
	/// Parses the 16 hex digits after PublicKeyToken= into 8 bytes. The bytes are reversed from
	/// BitConverter's little-endian order so that, for example, 0011223344556677 gives 00, 11, …,
	/// 77. Returns null when there is no token, when the token is null, or on any parse error.
	/// </summary>
	static byte[] GetPublicKeyToken( System.Reflection.Assembly assembly )
		{
		try {
			string fullName = assembly.FullName;
			int start = fullName.IndexOf( "PublicKeyToken=" );
			if( start < 0 )
				start = fullName.IndexOf( "publickeytoken=" );
			if( start < 0 )
				return null;
			// 15 is the length of "PublicKeyToken=", so start now points at the first hex digit or
			// at the n of null.
			start += 15;
			if( fullName[ start ] == 'n' || fullName[ start ] == 'N' )
				return null;
			string key = fullName.Substring( start, 16 );
			long k = long.Parse( key, System.Globalization.NumberStyles.HexNumber );
			byte[] retVal = System.BitConverter.GetBytes( k );
			System.Array.Reverse( retVal );
			return retVal;
		} catch {
		}
		return null;
		}

	internal static byte[] ReadResourceSynchronized( System.IO.Stream stream )
		{
		byte[] retval;
		// The lock serialises use of the two static buffers, which each DecodeStream call rewinds
		// and writes into.
		lock( syncRoot ) {
			retval = DecodeStream( 97, stream );
		}
		return retval;
		}
    
	internal static byte[] ReadResource( long seed, System.IO.Stream stream )
		{
		try {
			return ReadResourceSynchronized( stream );
		} catch( System.Security.HostProtectionException ) {
			return DecodeStream( 97, stream );
		}
		}

	internal static byte[] DecodeStream( long seed, System.IO.Stream stream )
		{
		System.IO.Stream dott = stream;
		System.IO.MemoryStream thing = null;
		// Bit 0x2 of the first byte selects decryption and bit 0x8 selects inflation; the next
		// three bytes are skipped.
		ushort format = (ushort)stream.ReadByte();
		format = (ushort)~format;
		format = (ushort)~format;
		for( int del = 1; del < 4; del++ )
			stream.ReadByte();
        
		if( ( format & 0x2 ) != 0 ) {
			var algo = new System.Security.Cryptography.DESCryptoServiceProvider();
			var iv = new byte[8];
			// When encrypted, the layout is 8 bytes of IV, then 8 bytes of key, then ciphertext up
			// to the end of the stream.
			stream.Read( iv, 0, 8 );
			algo.IV = iv;
			var key = new byte[8];
			stream.Read( key, 0, 8 );
			bool isEmpty = true;
			foreach( byte b in key ) {
				if( b != 0 ) {
					isEmpty = false;
					break;
				}
			}
			if( isEmpty ) {
				key = GetPublicKeyToken( System.Reflection.Assembly.GetExecutingAssembly() );
			}
			algo.Key = key;

			if( decryptBuffer == null ) {
				if( decryptCapacity == int.MaxValue ) {
					decryptBuffer.Capacity = (int)stream.Length;
				} else {
					decryptBuffer.Capacity = decryptCapacity;
				}
			}
			decryptBuffer.Position = 0;
			System.Security.Cryptography.ICryptoTransform dec = algo.CreateDecryptor();
			int inblocklen = dec.InputBlockSize;
			int outblocklen = dec.OutputBlockSize;

			var outbuf = new byte[dec.OutputBlockSize];
			var inbuf = new byte[dec.InputBlockSize];
			int cpos = (int)stream.Position;
			// Whole blocks are fed while at least one more byte lies past them, which leaves the
			// last 1 to 8 bytes for TransformFinalBlock. For example, 24 bytes of ciphertext give
			// two TransformBlock calls and a final block of 8.
			while( cpos + inblocklen < stream.Length ) {
				stream.Read( inbuf, 0, inblocklen );
				int r = dec.TransformBlock( inbuf, 0, inblocklen, outbuf, 0 );
				decryptBuffer.Write( outbuf, 0, r );
				cpos += inblocklen;
			}
			int rem = stream.Read( inbuf, 0, (int)( stream.Length - cpos ) );
			var final = dec.TransformFinalBlock( inbuf, 0, (int)( stream.Length - cpos ) );
			decryptBuffer.Write( final, 0, final.Length );
			// The decrypted bytes, rewound, become the input for inflation when bit 0x8 is also
			// set.
			dott = decryptBuffer;
			dott.Position = 0;
        
			thing = decryptBuffer;
		}
        
		if( ( format & 0x8 ) != 0 ) {
			if( inflateBuffer == null ) {
				if( inflateCapacity == int.MinValue ) {
					inflateBuffer.Capacity = (int)dott.Length * 2;
				} else {
					inflateBuffer.Capacity = inflateCapacity;
				}
			}
			inflateBuffer.Position = 0;
			// Inflation reads from dott, which is the decrypted buffer or, without encryption, the
			// original stream just past the four header bytes.
			System.IO.Compression.DeflateStream used = new System.IO.Compression.DeflateStream( dott, System.IO.Compression.CompressionMode.Decompress );
			int len = 1000;
			int rlen;
			byte[] block = new byte[ len ];
			// Reading stops at the first read that returns fewer than 1000 bytes.
			do {
				rlen = used.Read( block, 0, len );
				if( rlen > 0 )
					inflateBuffer.Write( block, 0, rlen );
			} while( rlen >= len );
        
			thing = inflateBuffer;
		}

		// With neither bit set, the rest of the stream after the four header bytes is returned
		// unchanged.
		if( thing != null )
			return thing.ToArray();
		byte[] older = new byte[ stream.Length - stream.Position ];
		int orlen = stream.Read( older, 0, older.Length );
		return older;
		}
	}
}
