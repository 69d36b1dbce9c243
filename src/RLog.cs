/*
 * Wraps Unity's Debug log calls so every message carries the same fixed prefix, which makes the
 * mod's lines easy to find.
 */
using System;
using UnityEngine;

namespace Dordator.Rings {
	internal static class RLog {
		const string P = "[Rings] ";
		public static void Info(string s) { Debug.Log(P + s); }
		public static void Warn(string s) { Debug.LogWarning(P + s); }
		public static void Error(string s) { Debug.LogError(P + s); }
		public static void Exception(string what, Exception e) { Debug.LogError(P + what + ": " + e); }
	}
}
