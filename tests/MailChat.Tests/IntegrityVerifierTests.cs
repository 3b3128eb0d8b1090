/*
 * Compares IntegrityVerifier's building blocks with .NET. Both MD5 routines are checked against
 * MD5.HashData at lengths around the padding boundary. The tests also cover chunked hashing of a
 * stream region, mapping a relative virtual address to a file offset through section headers, and
 * an encrypt/decrypt round trip.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class IntegrityVerifierTests
{
    /// <summary>
    /// MD5 adds one 0x80 byte and an 8-byte length into 64-byte blocks. 55+1+8 is 64, one block. 56
    /// needs a second block. 64 is a full block followed by a block of padding only.
    /// </summary>
    [Theory]
    [InlineData(55)]   // the length still fits in the same block
    [InlineData(56)]   // a whole block of padding
    [InlineData(64)]
    public void Md5OfBytesMatchesTheStandardDigest(int length)
    {
        // i*7 wraps modulo 256 in the byte cast, giving varied non-zero data.
        byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        Assert.Equal(MD5.HashData(data), IntegrityVerifier.ComputeMd5(data));
        Assert.Equal(MD5.HashData(data), IntegrityVerifier.ComputeMd5Hash(data));
    }

    [Fact]
    public void StreamRegionIsHashedInBufferSizedChunks()
    {
        byte[] data = Enumerable.Range(0, 12000).Select(i => (byte)i).ToArray();
        using MemoryStream stream = new MemoryStream(data) { Position = 1000 };
        using MD5 md5 = MD5.Create();
        // Starting at position 1000, 10000 bytes are read with a 4096-byte buffer, in chunks of
        // 4096, 4096 and 1808. The last 1000 bytes stay unread.
        IntegrityVerifier.HashStream(md5, stream, 10000, new byte[4096]);
        // The hash is only available after finalising, which the caller does once HashStream has
        // fed the region.
        md5.TransformFinalBlock(new byte[0], 0, 0);
        Assert.Equal(MD5.HashData(data.AsSpan(1000, 10000)), md5.Hash);
    }

    [Fact]
    public void RvaMapsToFileOffsetOnlyInsideASection()
    {
        // Two 40-byte section headers at offset 16: (VirtualSize, VirtualAddress, SizeOfRawData, PointerToRawData) at +8.
        MemoryStream stream = new MemoryStream(new byte[16 + 80]);
        BinaryWriter writer = new BinaryWriter(stream);
        foreach ((uint size, uint address, uint raw, int index) in new[] { (0x100u, 0x1000u, 0x200u, 0), (0x100u, 0x2000u, 0x400u, 1) })
        {
            // The headers start at offsets 16 and 56, and the four fields begin 8 bytes into each.
            stream.Position = 16 + index * 40 + 8;
            writer.Write(size); writer.Write(address); writer.Write(0u); writer.Write(raw);
        }
        BinaryReader reader = new BinaryReader(stream);
        // 0x2010 lies 0x10 into the second section, so 0x400+0x10 gives 0x410. 0x1000 is the first
        // section's start, giving 0x200. 0x1100 is just past its 0x100 VirtualSize and 0x500 lies
        // below both sections, so both give 0. SizeOfRawData is written as zero, so the bounds
        // here come from VirtualSize.
        Assert.Equal(0x410u, IntegrityVerifier.ResolveRva(0x2010, 2, 16, reader));
        Assert.Equal(0x200u, IntegrityVerifier.ResolveRva(0x1000, 2, 16, reader));
        Assert.Equal(0u, IntegrityVerifier.ResolveRva(0x1100, 2, 16, reader));
        Assert.Equal(0u, IntegrityVerifier.ResolveRva(0x500, 2, 16, reader));
    }

    [Fact]
    public void SymmetricAlgorithmEncryptsAndDecrypts()
    {
        using SymmetricAlgorithm algorithm = IntegrityVerifier.CreateSymmetricAlgorithm();
        byte[] plain = Encoding.UTF8.GetBytes("校验数据 integrity");
        byte[] cipher = algorithm.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
        Assert.NotEqual(plain, cipher);
        // The decryptor comes from the same instance, so it shares the key and IV the encryptor
        // used.
        Assert.Equal(plain, algorithm.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
    }
}
