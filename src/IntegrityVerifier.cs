/*
 * Supplies the hashing and crypto helpers used to check a file: an MD5 written in managed code, a
 * probe for FIPS policy, a choice between Rijndael and AES implementations, chunked stream
 * hashing, and mapping of a PE relative virtual address to a file offset. IsFipsEnforced runs
 * CheckFipsPolicy on first use and caches the result in fipsChecked and fipsEnforced.
 * CreateSymmetricAlgorithm and ComputeMd5Hash then read that result to pick an implementation that
 * policy allows. ComputeMd5 and its four round helpers depend on md5Constants, which the static
 * constructor fills before any member runs. HashStream feeds data through HashBlock, and
 * ResolveRva reads a section table through a caller-supplied reader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal partial class IntegrityVerifier
{
    private static IntPtr moduleHandle;
    private static int entryCount;
    private static byte[] keyBytes;
    private static StateCache stateCache;
    private static byte[] headerBytes;
    internal static SettingsBlock PrimarySettings;
    internal static Assembly OwnAssembly;
    /// <summary>
    /// True once CheckFipsPolicy has run, so the probe happens on first use only; fipsEnforced
    /// holds the answer it produced.
    /// </summary>
    private static bool fipsChecked;
    private static Dictionary<int, int> tokenMap;
    private static bool isInitialized;
    /// <summary>
    /// The 64 per-step additive constants of MD5, indexed by step minus one in the round helpers.
    /// </summary>
    private static uint[] md5Constants;
    private static IntPtr procAddress;
    private static bool isVerified;
    private static int version;
    [DecodeMethodAttribute(typeof(DecodeMethodAttribute.DecodeProvider<object>[]))]
    private static bool firstRunDone;
    private static ResultHolder resultHolder;
    private static KeyMaterial keyMaterial;
    private static ModuleInfo moduleInfo;
    private static object stringTable;
    internal static SettingsBlock SecondarySettings;
    private static FipsInfo fipsInfo;
    internal static RSACryptoServiceProvider RsaProvider;
    private static HandleCache handleCache;
    private static long imageBase;
    private static bool isLoaded;
    private static int sectionCount;
    private static int headerSize;
    internal static Hashtable Registry;
    private static SortedList sortedEntries;
    private static byte[] bodyBytes;
    private static bool fipsEnforced;
    private static object syncRoot;
    private static int[] offsets;
    private static long fileOffset;
    private static IntPtr imageHandle;
    private static IntPtr functionPointer;
    /// <summary>
    /// With the default ANSI marshalling and no exact spelling, this binds to the ANSI export of
    /// LoadLibrary in kernel32.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "LoadLibrary")]
    public static extern IntPtr LoadLibrary(string fileName);

    /// <summary>
    /// GetProcAddress takes only ANSI procedure names, so the string must be marshalled as ANSI.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
    public static extern IntPtr GetProcAddress(IntPtr module, string procName);

    /// <summary>
    /// Sets every static to a known starting value and loads the MD5 step table. It then asks
    /// RSACryptoServiceProvider to use the machine key store.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static IntegrityVerifier()
    {
        OwnAssembly = typeof(IntegrityVerifier).Assembly;
        md5Constants = new uint[]
        {
            3614090360u, 3905402710u, 606105819u, 3250441966u, 4118548399u, 1200080426u, 2821735955u, 4249261313u, 1770035416u, 2336552879u,
            4294925233u, 2304563134u, 1804603682u, 4254626195u, 2792965006u, 1236535329u, 4129170786u, 3225465664u, 643717713u, 3921069994u,
            3593408605u, 38016083u, 3634488961u, 3889429448u, 568446438u, 3275163606u, 4107603335u, 1163531501u, 2850285829u, 4243563512u,
            1735328473u, 2368359562u, 4294588738u, 2272392833u, 1839030562u, 4259657740u, 2763975236u, 1272893353u, 4139469664u, 3200236656u,
            681279174u, 3936430074u, 3572445317u, 76029189u, 3654602809u, 3873151461u, 530742520u, 3299628645u, 4096336452u, 1126891415u,
            2878612391u, 4237533241u, 1700485571u, 2399980690u, 4293915773u, 2240044497u, 1873313359u, 4264355552u, 2734768916u, 1309151649u,
            4149444226u, 3174756917u, 718787259u, 3951481745u
        };
        fipsChecked = false;
        fipsEnforced = false;
        headerBytes = new byte[0];
        RsaProvider = null;
        tokenMap = null;
        syncRoot = new object();
        bodyBytes = new byte[0];
        keyBytes = new byte[0];
        imageHandle = IntPtr.Zero;
        moduleHandle = IntPtr.Zero;
        stringTable = new string[0];
        offsets = new int[0];
        version = 1;
        isLoaded = false;
        sortedEntries = new SortedList();
        sectionCount = 0;
        fileOffset = 0L;
        PrimarySettings = null;
        SecondarySettings = null;
        imageBase = 0L;
        headerSize = 0;
        isInitialized = false;
        isVerified = false;
        entryCount = 0;
        functionPointer = IntPtr.Zero;
        firstRunDone = false;
        Registry = new Hashtable();
        keyMaterial = null;
        moduleInfo = null;
        fipsInfo = null;
        stateCache = null;
        resultHolder = null;
        handleCache = null;
        procAddress = IntPtr.Zero;
        try
        {
            // This is a process-wide static setting for RSACryptoServiceProvider key containers.
            // Any exception it raises is swallowed, so type initialization never fails here.
            RSACryptoServiceProvider.UseMachineKeyStore = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Computes an MD5 digest without the platform MD5 class. It pads the input to a multiple of 64
    /// bytes and runs 64 steps per block over four running words. It returns 16 bytes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static byte[] ComputeMd5(byte[] data)
    {
        uint[] block = new uint[16];
        byte[] padded;
        uint padLength;
        ulong bitLength;
        uint totalLength;
        // Counts the bits of zero padding (after the 0x80 marker) that bring the bit length to 448
        // modulo 512. A 3-byte input is 24 bits, which gives 424 bits.
        int padBits = 448 - data.Length * 8 % 512;
        padLength = (uint)((padBits + 512) % 512);
        // When the input already ends at 448 mod 512 bits, as 56 bytes does, a full 512 bits of
        // padding is added. The marker byte therefore always fits.
        if (padLength == 0u)
        {
            padLength = 512u;
        }
        // Input bytes plus padding bytes plus an 8-byte length field. For 3 input bytes this is 3
        // + 53 + 8 = 64. For 56 bytes it is 56 + 64 + 8 = 128.
        totalLength = (uint)(data.Length + (int)(padLength / 8u) + 8);
        bitLength = (ulong)((long)data.Length * 8L);
        padded = new byte[(int)totalLength];
        for (int i = 0; i < data.Length; i++)
        {
            padded[i] = data[i];
        }
        // Sets the first padding byte to 0x80. The remaining padding stays zero from array
        // allocation.
        padded[data.Length] |= 128;
        // Writes the bit length into the last 8 bytes, least significant byte first. byteIndex 8
        // writes bits 0 to 7 at totalLength - 8. A 3-byte input stores 24 there and zeros after
        // it.
        for (int byteIndex = 8; byteIndex > 0; byteIndex--)
        {
            padded[(int)(totalLength - byteIndex)] = (byte)(bitLength >> (8 - byteIndex) * 8 & 255uL);
        }
        // padded.Length is a multiple of 64, so wordCount / 16 is the exact number of 64-byte
        // blocks.
        int wordCount = padded.Length * 8 / 32;
        uint stateA = 1732584193u;
        uint stateB = 4023233417u;
        uint stateC = 2562383102u;
        uint stateD = 271733878u;
        for (int j = 0; j < wordCount / 16; j++)
        {
            int blockOffset = j * 16 * 4;
            // k runs 0, 4, …, 60, so it loads 16 words. Each word is assembled little-endian from
            // four bytes of the current block.
            for (int k = 0; k < 61; k += 4)
            {
                block[k >> 2] = ((uint)padded[blockOffset + k + 3] << 24) | ((uint)padded[blockOffset + k + 2] << 16) | ((uint)padded[blockOffset + k + 1] << 8) | padded[blockOffset + k];
            }

            // Copies of the state words from before this block. They are added back after the 64
            // steps.
            uint savedA = stateA;
            uint savedB = stateB;
            uint savedC = stateC;
            uint savedD = stateD;
            // The four state words rotate through the a, b, c, d positions on each call. The word
            // index and shift follow the MD5 schedule for that round. The step number selects
            // md5Constants[step - 1].
            RoundF(ref stateA, stateB, stateC, stateD, 0u, 7, 1, block);
            RoundF(ref stateD, stateA, stateB, stateC, 1u, 12, 2, block);
            RoundF(ref stateC, stateD, stateA, stateB, 2u, 17, 3, block);
            RoundF(ref stateB, stateC, stateD, stateA, 3u, 22, 4, block);
            RoundF(ref stateA, stateB, stateC, stateD, 4u, 7, 5, block);
            RoundF(ref stateD, stateA, stateB, stateC, 5u, 12, 6, block);
            RoundF(ref stateC, stateD, stateA, stateB, 6u, 17, 7, block);
            RoundF(ref stateB, stateC, stateD, stateA, 7u, 22, 8, block);
            RoundF(ref stateA, stateB, stateC, stateD, 8u, 7, 9, block);
            RoundF(ref stateD, stateA, stateB, stateC, 9u, 12, 10, block);
            RoundF(ref stateC, stateD, stateA, stateB, 10u, 17, 11, block);
            RoundF(ref stateB, stateC, stateD, stateA, 11u, 22, 12, block);
            RoundF(ref stateA, stateB, stateC, stateD, 12u, 7, 13, block);
            RoundF(ref stateD, stateA, stateB, stateC, 13u, 12, 14, block);
            RoundF(ref stateC, stateD, stateA, stateB, 14u, 17, 15, block);
            RoundF(ref stateB, stateC, stateD, stateA, 15u, 22, 16, block);
            RoundG(ref stateA, stateB, stateC, stateD, 1u, 5, 17, block);
            RoundG(ref stateD, stateA, stateB, stateC, 6u, 9, 18, block);
            RoundG(ref stateC, stateD, stateA, stateB, 11u, 14, 19, block);
            RoundG(ref stateB, stateC, stateD, stateA, 0u, 20, 20, block);
            RoundG(ref stateA, stateB, stateC, stateD, 5u, 5, 21, block);
            RoundG(ref stateD, stateA, stateB, stateC, 10u, 9, 22, block);
            RoundG(ref stateC, stateD, stateA, stateB, 15u, 14, 23, block);
            RoundG(ref stateB, stateC, stateD, stateA, 4u, 20, 24, block);
            RoundG(ref stateA, stateB, stateC, stateD, 9u, 5, 25, block);
            RoundG(ref stateD, stateA, stateB, stateC, 14u, 9, 26, block);
            RoundG(ref stateC, stateD, stateA, stateB, 3u, 14, 27, block);
            RoundG(ref stateB, stateC, stateD, stateA, 8u, 20, 28, block);
            RoundG(ref stateA, stateB, stateC, stateD, 13u, 5, 29, block);
            RoundG(ref stateD, stateA, stateB, stateC, 2u, 9, 30, block);
            RoundG(ref stateC, stateD, stateA, stateB, 7u, 14, 31, block);
            RoundG(ref stateB, stateC, stateD, stateA, 12u, 20, 32, block);
            RoundH(ref stateA, stateB, stateC, stateD, 5u, 4, 33, block);
            RoundH(ref stateD, stateA, stateB, stateC, 8u, 11, 34, block);
            RoundH(ref stateC, stateD, stateA, stateB, 11u, 16, 35, block);
            RoundH(ref stateB, stateC, stateD, stateA, 14u, 23, 36, block);
            RoundH(ref stateA, stateB, stateC, stateD, 1u, 4, 37, block);
            RoundH(ref stateD, stateA, stateB, stateC, 4u, 11, 38, block);
            RoundH(ref stateC, stateD, stateA, stateB, 7u, 16, 39, block);
            RoundH(ref stateB, stateC, stateD, stateA, 10u, 23, 40, block);
            RoundH(ref stateA, stateB, stateC, stateD, 13u, 4, 41, block);
            RoundH(ref stateD, stateA, stateB, stateC, 0u, 11, 42, block);
            RoundH(ref stateC, stateD, stateA, stateB, 3u, 16, 43, block);
            RoundH(ref stateB, stateC, stateD, stateA, 6u, 23, 44, block);
            RoundH(ref stateA, stateB, stateC, stateD, 9u, 4, 45, block);
            RoundH(ref stateD, stateA, stateB, stateC, 12u, 11, 46, block);
            RoundH(ref stateC, stateD, stateA, stateB, 15u, 16, 47, block);
            RoundH(ref stateB, stateC, stateD, stateA, 2u, 23, 48, block);
            RoundI(ref stateA, stateB, stateC, stateD, 0u, 6, 49, block);
            RoundI(ref stateD, stateA, stateB, stateC, 7u, 10, 50, block);
            RoundI(ref stateC, stateD, stateA, stateB, 14u, 15, 51, block);
            RoundI(ref stateB, stateC, stateD, stateA, 5u, 21, 52, block);
            RoundI(ref stateA, stateB, stateC, stateD, 12u, 6, 53, block);
            RoundI(ref stateD, stateA, stateB, stateC, 3u, 10, 54, block);
            RoundI(ref stateC, stateD, stateA, stateB, 10u, 15, 55, block);
            RoundI(ref stateB, stateC, stateD, stateA, 1u, 21, 56, block);
            RoundI(ref stateA, stateB, stateC, stateD, 8u, 6, 57, block);
            RoundI(ref stateD, stateA, stateB, stateC, 15u, 10, 58, block);
            RoundI(ref stateC, stateD, stateA, stateB, 6u, 15, 59, block);
            RoundI(ref stateB, stateC, stateD, stateA, 13u, 21, 60, block);
            RoundI(ref stateA, stateB, stateC, stateD, 4u, 6, 61, block);
            RoundI(ref stateD, stateA, stateB, stateC, 11u, 10, 62, block);
            RoundI(ref stateC, stateD, stateA, stateB, 2u, 15, 63, block);
            RoundI(ref stateB, stateC, stateD, stateA, 9u, 21, 64, block);
            // Adding each word modulo 2^32 to its value before the block chains the blocks
            // together.
            stateA += savedA;
            stateB += savedB;
            stateC += savedC;
            stateD += savedD;
        }

        // BitConverter uses the machine's byte order, so the digest comes out in MD5's
        // little-endian word layout on little-endian machines.
        byte[] digest = new byte[16];
        Array.Copy(BitConverter.GetBytes(stateA), 0, digest, 0, 4);
        Array.Copy(BitConverter.GetBytes(stateB), 0, digest, 4, 4);
        Array.Copy(BitConverter.GetBytes(stateC), 0, digest, 8, 4);
        Array.Copy(BitConverter.GetBytes(stateD), 0, digest, 12, 4);
        return digest;
    }

    /// <summary>
    /// One step of the first round. It uses the selector F = (b AND c) OR (NOT b AND d) and then
    /// rotates. Only a changes. The sum wraps modulo 2^32.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RoundF(ref uint a, uint b, uint c, uint d, uint wordIndex, ushort shift, uint step, uint[] block)
    {
        a = b + RotateLeft(unchecked(a + (b & c | ~b & d) + block[wordIndex] + md5Constants[step - 1u]), shift);
    }

    /// <summary>
    /// One step of the second round. It uses G = (b AND d) OR (c AND NOT d) and otherwise works
    /// like RoundF.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RoundG(ref uint a, uint b, uint c, uint d, uint wordIndex, ushort shift, uint step, uint[] block)
    {
        a = b + RotateLeft(unchecked(a + (b & d | c & ~d) + block[wordIndex] + md5Constants[step - 1u]), shift);
    }

    /// <summary>
    /// One step of the third round. It uses the parity function H = b XOR c XOR d.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RoundH(ref uint a, uint b, uint c, uint d, uint wordIndex, ushort shift, uint step, uint[] block)
    {
        a = b + RotateLeft(unchecked(a + (b ^ c ^ d) + block[wordIndex] + md5Constants[step - 1u]), shift);
    }

    /// <summary>
    /// One step of the fourth round. It uses I = c XOR (b OR NOT d).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RoundI(ref uint a, uint b, uint c, uint d, uint wordIndex, ushort shift, uint step, uint[] block)
    {
        a = b + RotateLeft(unchecked(a + (c ^ (b | ~d)) + block[wordIndex] + md5Constants[step - 1u]), shift);
    }

    /// <summary>
    /// Rotates a 32-bit value left. The MD5 shifts are 4 to 23, so both shift amounts stay between
    /// 1 and 31. For example, 0x80000001 rotated by 4 gives 0x00000018.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static uint RotateLeft(uint value, ushort shift)
    {
        return value >> 32 - shift | value << shift;
    }

    /// <summary>
    /// Returns the cached policy answer and probes only on the first call.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsFipsEnforced()
    {
        if (!fipsChecked)
        {
            CheckFipsPolicy();
            fipsChecked = true;
        }
        return fipsEnforced;
    }

    /// <summary>
    /// Under FIPS enforcement it tries AesCryptoServiceProvider, late-bound by assembly-qualified
    /// name from System.Core, and falls back to RijndaelManaged if that fails. Otherwise it tries
    /// RijndaelManaged first and uses AES as the fallback.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static SymmetricAlgorithm CreateSymmetricAlgorithm()
    {
        SymmetricAlgorithm result = null;
        if (IsFipsEnforced())
        {
            try
            {
                // Activator.CreateInstance with an assembly and type name returns an ObjectHandle,
                // and Unwrap yields the live object.
                result = (SymmetricAlgorithm)Activator.CreateInstance("System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", "System.Security.Cryptography.AesCryptoServiceProvider").Unwrap();
            }
            catch
            {
                result = new RijndaelManaged();
            }
        }
        else
        {
            try
            {
                result = new RijndaelManaged();
            }
            catch
            {
                result = (SymmetricAlgorithm)Activator.CreateInstance("System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", "System.Security.Cryptography.AesCryptoServiceProvider").Unwrap();
            }
        }
        return result;
    }

    /// <summary>
    /// Under Windows FIPS enforcement, the RijndaelManaged constructor throws. Any exception here
    /// is therefore taken to mean that policy is enforced.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void CheckFipsPolicy()
    {
        try
        {
            new RijndaelManaged();
            fipsEnforced = false;
        }
        catch
        {
            fipsEnforced = true;
        }
    }

    /// <summary>
    /// The platform MD5 class is used only when FIPS is not enforced. Otherwise the managed
    /// ComputeMd5 produces the 16-byte MD5 digest.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static byte[] ComputeMd5Hash(byte[] data)
    {
        if (!IsFipsEnforced())
        {
            return new MD5CryptoServiceProvider().ComputeHash(data);
        }
        return ComputeMd5(data);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void HashStream(HashAlgorithm algorithm, Stream stream, uint length, byte[] buffer)
    {
        // Reads exactly length bytes in buffer-sized chunks, throwing if the stream ends first.
        // With length 10000 and a 4096-byte buffer, the chunks are 4096, 4096 and 1808.
        while (length > 0)
        {
            int count = (int)((length <= buffer.Length) ? length : (uint)buffer.Length);
            // Read may return fewer bytes than requested. Only the bytes actually read are hashed
            // and subtracted from length.
            count = stream.Read(buffer, 0, count);
            // A zero-byte read means the stream ended before length bytes arrived.
            if (count == 0) throw new EndOfStreamException();
            HashBlock(algorithm, buffer, 0, count);
            length -= (uint)count;
        }
    }

    /// <summary>
    /// Adds bytes to a running hash without finishing it. The caller must still call
    /// TransformFinalBlock before reading the hash. Passing the same buffer and offset as output
    /// keeps the copy in place.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void HashBlock(HashAlgorithm algorithm, byte[] buffer, int offset, int count)
    {
        algorithm.TransformBlock(buffer, offset, count, buffer, offset);
    }

    /// <summary>
    /// Walks the PE section headers, each 40 bytes long, to find the one containing rva. It returns
    /// the matching file offset, or 0 if no section contains rva. The reader is left positioned
    /// inside the section table.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static uint ResolveRva(uint rva, int sectionTotal, long sectionTableOffset, BinaryReader reader)
    {
        for (int i = 0; i < sectionTotal; i++)
        {
            // Offset 8 in a section header is VirtualSize. It is followed by VirtualAddress,
            // SizeOfRawData (skipped below) and PointerToRawData.
            reader.BaseStream.Position = sectionTableOffset + (i * 40 + 8);
            uint virtualSize = reader.ReadUInt32();
            uint virtualAddress = reader.ReadUInt32();
            reader.ReadUInt32();
            uint rawDataPointer = reader.ReadUInt32();
            // Take a section at 0x2000 with size 0x1500 and raw data at 0x400. An rva of 0x2100
            // matches it and maps to 0x400 + 0x100 = 0x500.
            if (virtualAddress <= rva && rva < virtualAddress + virtualSize)
            {
                return rawDataPointer + rva - virtualAddress;
            }
        }
        return 0u;
    }
}
