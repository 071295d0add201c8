/*
 * Loads one embedded resource, named by a Base64 constant, through ResourceDecryptor in the static
 * constructor. ReadPooledString returns the interned UTF-16 string stored at a byte offset in that
 * data.
 */
using System;
using System.IO;
using System.Text;

namespace Notifications {
internal class StringPool
	{
	internal static readonly byte[] StringData;
	static StringPool()
		{
		if( StringData == null ) {
			string text = "VHJheUFnZW50JA==";
			byte[] frombase64 = System.Convert.FromBase64String( text );
			text = System.Text.Encoding.UTF8.GetString( frombase64, 0, frombase64.Length );
			System.IO.Stream resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( text );
			StringData = ResourceDecryptor.ReadResource( 97L, resourceStream );
		}
		}
    
	internal static string ReadPooledString( int offset )
		{
		int length = 0;
		// The length is in bytes, with a big-endian prefix. Top bit clear means 1 byte and 7 bits;
		// bits 10 mean 2 bytes and 14 bits; bits 11 mean 4 bytes and 30 bits. For example, 0x81
		// 0x04 gives 260 bytes (130 characters) starting two bytes on.
		if( ( StringData[ offset ] & 0x80 ) == 0 ) {
			length = StringData[ offset ];
			offset++;
		} else if( ( StringData[ offset ] & 0x40 ) == 0 ) {
			length = ( StringData[ offset ] & ~0x80 ) << 8;
			length |= StringData[ offset + 1 ];
			offset += 2;
		} else {
			length = ( StringData[ offset ] & ~0xC0 ) << 24;
			length |= StringData[ offset + 1 ] << 16;
			length |= StringData[ offset + 2 ] << 8;
			length |= StringData[ offset + 3 ];
			offset += 4;
		}
		if( length < 1 )
			return string.Empty;
		string v = System.Text.Encoding.Unicode.GetString( StringData, offset, length );
		return string.Intern( v );
		}
	}
}
