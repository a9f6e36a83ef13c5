/*
 * Converts bytes to Base64, then to the URL-safe alphabet ('-' for '+', '_' for '/'), and drops
 * any trailing '=' padding.
 */
using System;

public static class Base64Url {
    public static string Encode( byte[] data ) {
        string base64 = Convert.ToBase64String( data );

        string base64url = base64.Replace( '+', '-' ).Replace( '/', '_' );

        // trim '=' at the end
        int i = base64url.Length;
        for ( ; i > 0 && base64url[i - 1] == '='; i-- ) { }
        base64url = base64url.Substring( 0, i );

        return base64url;
    }
}
