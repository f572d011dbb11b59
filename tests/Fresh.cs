using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WoodFloors2645.Tests;

/// <summary>
/// Runs each test in a process of its own, as a new start of the game, since the plug-in keeps its
/// state for the life of the process.
/// </summary>
public static class Fresh
{
	private static bool _inChild;

	/// <summary>The game folder of this start.</summary>
	public static string GameFolder { get; private set; }

	/// <summary>What the plug-in and the host wrote to the console in this start.</summary>
	public static StringWriter Log { get; private set; }

	/// <summary>
	/// In the test run, runs the calling test in a new process and returns true once it passed
	/// there; in that process returns false, so the test's body runs. With ownBin the process runs
	/// from its own copy of the build output, so files put beside the plug-in's DLL are its alone.
	/// </summary>
	public static bool Started(object test, bool ownBin = false, [CallerMemberName] string name = null)
	{
		if (_inChild)
			return false;
		string root = Directory.CreateTempSubdirectory("woodramps").FullName;
		string bin = AppContext.BaseDirectory;
		if (ownBin)
		{
			bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
			foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
				File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
		}
		var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		foreach (string arg in new[] { Path.Combine(bin, "WoodRamps.Tests.dll"), test.GetType().FullName, name, Path.Combine(root, "game") })
			start.ArgumentList.Add(arg);
		using var process = Process.Start(start);
		var output = process.StandardOutput.ReadToEndAsync();
		string errors = process.StandardError.ReadToEnd();
		process.WaitForExit();
		Directory.Delete(root, true);
		Assert.True(process.ExitCode == 0, errors + output.Result);
		return true;
	}

	/// <summary>Loads the plug-in and wakes the game's scene, as the example does.</summary>
	public static IReadOnlyList<CustomPiece> StartGame()
	{
		Host.LoadPlugin(GameFolder);
		Host.WakeScene();
		return PieceManager.Instance.Pieces;
	}

	/// <summary>Wakes a game scene whose prefabs the test changes first.</summary>
	public static void WakeChangedScene(Action<List<GameObject>> change)
	{
		var scene = new GameObject("_NetScene");
		scene.SetActive(false);
		change(scene.AddComponent<ZNetScene>().m_prefabs);
		scene.SetActive(true);
	}

	public static int Main(string[] args)
	{
		_inChild = true;
		GameFolder = args[2];
		Console.SetOut(Log = new StringWriter());
		object test = Activator.CreateInstance(Type.GetType(args[0]));
		try
		{
			test.GetType().GetMethod(args[1]).Invoke(test, null);
			return 0;
		}
		catch (TargetInvocationException ex)
		{
			Console.Error.WriteLine(Log);
			Console.Error.WriteLine(ex.InnerException);
			return 1;
		}
	}
}
