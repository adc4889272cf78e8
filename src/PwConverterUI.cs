/*
 * Declares data layouts for passing across a native interop boundary: a media description made of
 * fixed-size inline buffers and numeric fields, a context that pairs a source description with a
 * destination one, an encryption kind, and a delegate that takes an integer index. Field order
 * matters because the structs use sequential layout.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace PwConverter
{
    public enum _ENCRYPTION_TYPE_
    {
        /// <summary>
        /// Minus one marks no encryption, so AES gets the value zero.
        /// </summary>
        ENCRYPTIONTYPE_NULL = -1,
        ENCRYPTIONTYPE_AES,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct _MEDIAINFO
    {
        /// <summary>
        /// The 260 16-bit units are stored inline in the struct, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public UInt16[] Filename;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] 
        public UInt16[] cFormat;
        public Int64 Filesize;
        public Int64 Duration;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] 
        public UInt16[] vFormat;
        public Int32 vBitrate;
        public float vFramerate;
        public Int32 vWidth;
        public Int32 vHeight;
        public float vScale;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] 
        public UInt16[] aFormat;
        public Int32 aBitrate;
        public Int32 aSamplerate;
        public Int32 aChannels;
        public Int32 aVolume;
        public Int32 aTracks;

        public _ENCRYPTION_TYPE_ EncryptionType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 34)] 
        public Byte[] EncryptionKey;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct _CONVERTCONTEXT
    {
        public _MEDIAINFO Src;
        public _MEDIAINFO Des;
    };

    public delegate void FunctionDelegate_NavChange(int _index);
}
