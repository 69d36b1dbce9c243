using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Dordator.Rings.Tests {
	// The native core through the add-on's own wrapper, called as the add-on calls it.
	public class NativeTests {
		const double GM = 2.8e14, R = 9e7;

		static double Kepler(double r) {
			return Math.Sqrt(GM / (r * r * r));
		}

		// A ring about z; the camera in its plane at radius R, angle phi, and at the world origin.
		static RnCtx Ctx(double inner, double outer, double phi = 0.7, double ut = 1e9) {
			return new RnCtx {
				inner0 = inner, outer0 = outer, seed0 = 0x5eed1234UL, stripLen0 = 4,
				bodyX = -R * Math.Cos(phi), bodyY = -R * Math.Sin(phi),
				axX = 1, ayY = 1, anZ = 1,
				rc = R, phiC = phi, ut = ut, gm = GM, sense = 1,
				density = 1, thickness = 1, sizeScale = 1, instanced = 1,
			};
		}

		static double Radius(RnCtx c, RnRock k) {
			return Math.Sqrt((k.px - c.bodyX) * (k.px - c.bodyX) + (k.py - c.bodyY) * (k.py - c.bodyY));
		}

		static double Angle(RnCtx c, RnRock k) {
			return Math.Atan2(k.py - c.bodyY, k.px - c.bodyX);
		}

		static double Dist(RnRock k) {
			return Math.Sqrt(k.px * k.px + k.py * k.py + k.pz * k.pz);
		}

		[Fact]
		public void RadiiOfARingOfVertices() {
			// Radii 2 and 3 about the y axis, at several heights along it.
			var v = new Vector3[16];
			for (int i = 0; i < v.Length; ++i) {
				double a = i * Math.PI / 8, r = i % 2 == 0 ? 2 : 3;
				v[i] = new Vector3((float)(r * Math.Cos(a)), i - 8, (float)(r * Math.Sin(a)));
			}
			Assert.True(Rn.Radii(v, new Vector3(0, 5, 0), out double rmin, out double rmax));
			Assert.Equal(2, rmin, 5);
			Assert.Equal(3, rmax, 5);
			Assert.False(Rn.Radii(new Vector3[0], new Vector3(0, 1, 0), out rmin, out rmax));
			Assert.False(Rn.Radii(v, new Vector3(0, 0, 0), out rmin, out rmax));
		}

		[Fact]
		public void RocksStayInTheBandAndOnTheirOrbits() {
			// Four strip pixels of 2 km each; the second, R-2 km to R, is transparent.
			byte[] strip = { 255, 255, 255, 255, 90, 90, 90, 0, 200, 150, 100, 255, 255, 255, 255, 255 };
			RnCtx c = Ctx(R - 4000, R + 4000);
			var a = new RnRock[16384];
			int n = Rn.Rocks(ref c, strip, null, a, out int dropped);
			Assert.True(n > 100);
			Assert.Equal(0, dropped);
			for (int i = 0; i < n; ++i) {
				double r = Radius(c, a[i]);
				Assert.InRange(r, c.inner0 - 0.01, c.outer0 + 0.01);
				Assert.False(r > R - 1999.99 && r < R - 0.01, "rock in the transparent gap at " + r);
			}

			// A second later, with the camera carried along the lane at R, the same rocks have
			// turned by the Kepler rate of their own radius.
			double dt = 1;
			RnCtx c2 = Ctx(R - 4000, R + 4000, 0.7 + Kepler(R) * dt, 1e9 + dt);
			var b = new RnRock[16384];
			int n2 = Rn.Rocks(ref c2, strip, null, b, out dropped);
			int found = 0;
			for (int i = 0; i < n; ++i) {
				int j = Array.FindIndex(b, 0, n2, k => k.sx == a[i].sx && k.sy == a[i].sy && k.qw == a[i].qw);
				if (j < 0) {
					continue;
				}
				found++;
				double r = Radius(c, a[i]), turn = Math.IEEERemainder(Angle(c2, b[j]) - Angle(c, a[i]), 2 * Math.PI);
				Assert.Equal(r, Radius(c2, b[j]), 0.01);
				Assert.Equal(Kepler(r) * dt, turn, 1e-9);
			}
			Assert.True(found > n * 9 / 10, found + " of " + n + " found again");

			// One by one: the nearest come first, the rest counted.
			c.instanced = 0;
			var few = new RnRock[100];
			Assert.Equal(100, Rn.Rocks(ref c, strip, null, few, out dropped));
			Assert.Equal(n - 100, dropped);
			Assert.Equal(a.Take(n).Select(Dist).OrderBy(d => d).Take(100), few.Select(Dist));
		}

		[Fact]
		public void GpuRowsStopAtTheClearRadiusAndTheViewCone() {
			RnCtx c = Ctx(7.2e7, 1.2e8);
			var l = new RnLayer {
				slots = 2, sMin = 15, sMax = 80, cell = 1200, sigma = 200, seed = 4, perCell = 1.7f,
				bandIn = 25000, bandOut = 90000, growIn = 3000, growOut = 30000, padCells = 1,
			};
			var rows = new Vector4[3 * 256];
			Assert.True(Rn.GpuRows(ref c, null, null, ref l, 50000, rows, 256, out RnLayerOut o));
			Assert.True(o.rows > 0 && o.count == o.rows * o.cellsPerRow * l.slots);
			Assert.True(o.range <= 50000 && o.bandOut <= 50000 && o.growOut < l.growOut);
			for (int k = 0; k < o.rows; ++k) {
				Vector4 p = rows[3 * k];
				float r = rows[3 * k + 1].x;
				for (int j = 0; j < p.w; ++j) {
					double s = p.y + (j + 0.5) * p.z;
					double x = p.x + r * (Math.Cos(s / r) - 1), y = r * Math.Sin(s / r);
					Assert.True(Math.Sqrt(x * x + y * y) < 50000 + l.cell, "a cell beyond clearR");
				}
			}
			Assert.True(Rn.GpuRows(ref c, null, null, ref l, 25000, rows, 256, out o));
			Assert.Equal(0, o.rows);

			// 3 km up, looking along the orbit and then straight up, away from the plane.
			l.cull = 1;
			c.zc = 3000;
			c.fy = c.rx = c.uz = 1;
			c.tanX = 0.8;
			c.tanY = 0.45;
			Assert.True(Rn.GpuRows(ref c, null, null, ref l, 90000, rows, 256, out o));
			int level = o.rows;
			c.fy = c.uz = 0;
			c.fz = c.uy = 1;
			Assert.True(Rn.GpuRows(ref c, null, null, ref l, 90000, rows, 256, out o));
			Assert.True(o.rows < level, o.rows + " rows looking up, " + level + " level");
		}

		// A minute of a ship on the lane at R moving at `speed` times the Kepler rate.
		static RnComove Fly(double sense, double speed) {
			var s = new RnComove();
			Rn.ComoveReset(ref s, new Vector3d(1, 0, 0), 0);
			var i = new RnComoveIn { nZ = 1, xX = 1, yY = 1, gm = GM, sense = sense, seconds = 5, coMove = 1, hasShip = 1 };
			for (int k = 0; k <= 3000; ++k) {
				i.ut = k * 0.02;
				double a = sense * speed * Kepler(R) * i.ut;
				i.shipX = R * Math.Cos(a);
				i.shipY = R * Math.Sin(a);
				Rn.ComoveUpdate(ref s, ref i);
			}
			return s;
		}

		[Fact]
		public void CoMoveBiasFollowsTheShip() {
			RnComove still = Fly(1, 1);
			Assert.True(Math.Abs(still.coBias) < 1e-12 && Math.Abs(still.xAcc) < 1e-9);
			// 1% fast against the sense -1: the lane speeds up the same way, by about 1%.
			RnComove fast = Fly(-1, 1.01);
			Assert.InRange(fast.coBias / (-0.01 * Kepler(R)), 0.99, 1.01);
		}

		[Fact]
		public void NoiseBuildsOnWorkers() {
			RingNoise.Start();
			var t = Stopwatch.StartNew();
			while (RingNoise.Tex == null && t.Elapsed.TotalSeconds < 20) {
				Thread.Sleep(20);
			}
			Assert.NotNull(RingNoise.Tex);
			Assert.False(Rn.NoiseSlice(new byte[8 * 8 * 8 * 4], 8, 8, 7));
		}
	}
}
