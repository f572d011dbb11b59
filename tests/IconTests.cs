/*
 * Checks how each ramp's build icon is chosen: first a PNG in an icons folder beside the plug-in's
 * DLL, else a 512×512 capture shared by a ramp and its _rot90 twin, else wood_floor's own icon.
 * Each test restarts the game in its own process through Fresh.Started. Tests that write PNGs pass
 * ownBin so the files reach no other test. Png builds small valid images whose sizes can be told
 * apart from the capture.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WoodFloors2645.Tests;

/// <summary>Job 5: a PNG beside the plug-in, else a capture shared by the rotated twin, else wood_floor's icon.</summary>
public class IconTests
{
	/// <summary>
	/// Resolved from the plug-in assembly's location, so with ownBin it lies inside the child
	/// process's private copy of the build output.
	/// </summary>
	private static string IconsFolder => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "icons");

	private static Sprite IconOf(string pieceName) =>
		PieceManager.Instance.Pieces.Single(p => p.PiecePrefab.name == pieceName).Config.Icon;

	/// <summary>A blank RGBA PNG of the given size.</summary>
	private static byte[] Png(int width, int height)
	{
		var png = new MemoryStream();
		png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
		// Each chunk is its big-endian data length, then the type and data, then a CRC-32 over
		// type and data, as PNG requires.
		void Chunk(string type, byte[] data)
		{
			byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			uint crc = 0xFFFFFFFF;
			foreach (byte b in body)
			{
				// -(crc & 1) is all ones only when the low bit is set, so the polynomial is XORed
				// in just on those steps; the sum is inverted when written.
				crc ^= b;
				for (int bit = 0; bit < 8; bit++)
					crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
			}
			var length = new byte[4];
			var check = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
			BinaryPrimitives.WriteUInt32BigEndian(check, ~crc);
			png.Write(length);
			png.Write(body);
			png.Write(check);
		}
		var header = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(header, width);
		BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
		// Bit depth 8 and colour type 6, RGBA; compression, filter and interlace stay zero.
		header[8] = 8;
		header[9] = 6;
		Chunk("IHDR", header);
		var pixels = new MemoryStream();
		// Each row is a zero filter byte then four zero bytes per pixel, e.g. 1 + 96 × 4 = 385
		// bytes; leaveOpen keeps pixels readable once the zlib stream flushes on dispose.
		using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
			for (int row = 0; row < height; row++)
				zlib.Write(new byte[1 + width * 4]);
		Chunk("IDAT", pixels.ToArray());
		Chunk("IEND", new byte[0]);
		return png.ToArray();
	}

	[Fact]
	public void EachRampGetsACaptureSharedWithItsRotatedTwin()
	{
		if (Fresh.Started(this))
			return;

		foreach (var piece in Fresh.StartGame())
		{
			// piece_wood_floor_45_rot90 becomes piece_wood_floor_45, so both pieces of a pair
			// expect the name piece_wood_floor_45_icon and one shared Sprite instance.
			string twin = piece.PiecePrefab.name.Replace("_rot90", string.Empty);
			Sprite icon = piece.Config.Icon;
			Assert.Equal((twin + "_icon", 512f, 512f), (icon.name, icon.rect.width, icon.rect.height));
			Assert.Same(IconOf(twin), icon);
			Assert.Same(icon, piece.PiecePrefab.GetComponent<Piece>().m_icon);
		}
	}

	[Fact]
	public void PngBesideThePluginIsTheIcon()
	{
		if (Fresh.Started(this, ownBin: true))
			return;
		Directory.CreateDirectory(IconsFolder);
		File.WriteAllBytes(Path.Combine(IconsFolder, "wood_floor_45.png"), Png(96, 64));
		// The two sizes differ from each other and from 512, so each piece must have taken its own
		// file; the 67 ramp has no PNG and keeps its capture.
		File.WriteAllBytes(Path.Combine(IconsFolder, "wood_floor_45_rot90.png"), Png(48, 80));

		Fresh.StartGame();
		Assert.Equal((96f, 64f), (IconOf("piece_wood_floor_45").rect.width, IconOf("piece_wood_floor_45").rect.height));
		Assert.Equal((48f, 80f), (IconOf("piece_wood_floor_45_rot90").rect.width, IconOf("piece_wood_floor_45_rot90").rect.height));
		Assert.Equal(512f, IconOf("piece_wood_floor_67").rect.width);
	}

	[Fact]
	public void UnreadablePngFallsThroughToTheCapture()
	{
		if (Fresh.Started(this, ownBin: true))
			return;
		Directory.CreateDirectory(IconsFolder);
		File.WriteAllText(Path.Combine(IconsFolder, "wood_floor_26.png"), "not a picture");

		Fresh.StartGame();
		// The bad file is logged and then passed over, leaving the capture named after the
		// unrotated piece.
		Assert.Contains("[Warning:Wood Ramps] PNG override unreadable: ", Fresh.Log.ToString());
		Assert.Equal(("piece_wood_floor_26_icon", 512f), (IconOf("piece_wood_floor_26").name, IconOf("piece_wood_floor_26").rect.width));
	}

	[Fact]
	public void WithoutACaptureTheIconIsWoodFloors()
	{
		if (Fresh.Started(this))
			return;
		Host.LoadPlugin(Fresh.GameFolder);
		GameObject woodFloor = null;
		// With no mesh in wood_floor, a ramp has no visual to capture.
		Fresh.WakeChangedScene(prefabs =>
		{
			// Runs while the scene object is inactive, so the renderers are gone before ZNetScene
			// wakes and the ramps are built.
			woodFloor = prefabs.Single(p => p.name == "wood_floor");
			foreach (MeshRenderer renderer in woodFloor.GetComponentsInChildren<MeshRenderer>(true))
				UnityEngine.Object.DestroyImmediate(renderer);
		});

		Sprite woodFloorIcon = woodFloor.GetComponent<Piece>().m_icon;
		Assert.All(PieceManager.Instance.Pieces, p => Assert.Same(woodFloorIcon, p.Config.Icon));
		// A direct call with no prefab falls back to the same sprite.
		Assert.Same(woodFloorIcon, IconHelper.CreateAngledPieceIcon(null, PieceRegistration.Variants[0], "no prefab"));
	}
}
