/* dordator_rings.native - the ring field's native core, called through Rn (src/RingNative.cs).
 *
 * Exports (cdecl, default visibility). No state of its own: every call may run on any thread.
 *   int    rn_abi(void)                 2; must match Rn.Abi and the struct layouts below
 *   int    rn_selftest(void)            0, or the number of the first check that failed
 *   double rn_row_phase(ctx, omega)     wrap(sense*omega*ut + fieldOffset) into [0, 2pi)
 *   int    rn_radii(verts, n, nx, ny, nz, &rmin, &rmax)
 *   int    rn_rocks(ctx, s0, s1, rocks, cap, &dropped)             -> rocks written
 *   int    rn_gpu_rows(ctx, s0, s1, layer, clearR, rows, maxRows, &out) -> rows written
 *   void   rn_comove_reset(state, xW[3], ut)
 *   double rn_comove_update(state, in)  -> the field offset along the ring, rad
 *   int    rn_noise_slice(o, len, n, k, seed)
 * Return codes: >= 0 success, -1 bad argument, -2 buffer too small.
 *
 * Ring frame: ax, ay = an x ax, an; a point at radius r, angle phi, height z is
 * body + r*(cos(phi)*ax + sin(phi)*ay) + z*an. A row of cells turns at its own Kepler
 * rate: phi = psi + rn_row_phase(ctx, sqrt(gm/r^3)), psi fixed in the co-moving ring.
 *
 * rn_gpu_rows, row k = rows[12k..12k+11], three float4 in the frame axR (radial out at the
 * camera), axA = an x axR, an, with the origin at the camera's point in the plane:
 *   [0] dR   row centre radius - rc (m); the row is one cell wide in radius around it
 *       s0   arc (m, at the row's radius, along axA) from the camera to the start of cell 0
 *       len  arc length of one cell (m); cell j spans s0 + [j, j+1]*len
 *       n    cells in this row, <= cellsPerRow: instances of cells j >= n are dropped
 *   [1] r    row centre radius (m): arc s sits at x_R = dR + r*(cos(s/r) - 1), x_A = r*sin(s/r)
 *       ph   the row's phase, [0, 2pi)
 *       key  24-bit hash of ring seed, layer seed, row index and 65536-cell block (exact float)
 *       c0   first cell's index in that block: cell j hashes as (key, c0 + j)
 *   [2] rgb  strip colour at r, 0..1
 *       p    chance that each slot of a cell holds a rock: min(1, perCell*density*alpha/slots)
 * Instance i: row i / (cellsPerRow*slots), cell (i / slots) % cellsPerRow, slot i % slots.
 * Rows are split where the cells wrap around the turn or cross a block, so c0 + j never wraps.
 *
 * rn_rocks size classes (sizes times sizeScale, spread off the plane times thickness):
 *   small   1-6 m    in  40 m cells, out to 600 m,  spread 200 m
 *   medium  6-30 m   in 200 m cells, out to 2.5 km, spread 200 m, shadows
 *   big    30-120 m  in 700 m cells, out to 6 km,   spread 150 m, shadows
 */
#include <math.h>
#include <stdint.h>
#include <string.h>
#include <stddef.h>

#ifdef _WIN32
#define RN_API __declspec(dllexport)
#else
#define RN_API __attribute__((visibility("default")))
#endif

#define PI 3.14159265358979323846
#define TWO_PI 6.28318530717958647692
#define BLOCK 65536       /* cells per hash block, so a cell index stays exact in a float */
#define MAX_CELLS 4096    /* cells visited per size class, a bound on rn_rocks' work */
#define MAX_PER_CELL 8

/* The C# structs, field for field. */
typedef struct {
	double inner0, inner1, outer0, outer1;
	uint64_t seed0, seed1;
	float gpuId0, gpuId1;
	int stripLen0, stripLen1;
	double bodyX, bodyY, bodyZ;
	double axX, axY, axZ;
	double ayX, ayY, ayZ;
	double anX, anY, anZ;
	double camX, camY, camZ;
	double rc, phiC, zc, ut, gm, sense, frameRot, fieldOffset;
	double fx, fy, fz;
	double rx, ry, rz;
	double ux, uy, uz;
	double tanX, tanY;
	float density, thickness, sizeScale, pxPerRad;
	int instanced;
	int shadows;
} RnCtx;

typedef struct {
	int slots, lod;
	float sMin, sMax, cell, sigma;
	float seed, perCell;
	float bandIn, bandOut, growIn, growOut;
	int cull, padCells;
} RnLayer;

typedef struct {
	int rows, cellsPerRow, count, pad;
	float bandOut, growOut, sigma, pad2;
	double range;
} RnLayerOut;

typedef struct {
	float px, py, pz;
	float qx, qy, qz, qw;
	float sx, sy, sz;
	float tr, tg, tb, ta;
	int variant, shadow;
} RnRock;

typedef struct {
	double xAcc, drift, coBias, lastPsi, lastTrackUt, lastFrameRot, lastAv, lastRel;
	double trackX, trackY, trackZ;
	int init, psiValid, frameValid, pad;
} RnComove;

typedef struct {
	double nX, nY, nZ, xX, xY, xZ, yX, yY, yZ, shipX, shipY, shipZ;
	double ut, gm, sense, frameRot, seconds;
	int coMove, hasShip;
} RnComoveIn;

/* A layout that drifts from the C# one fails the build rather than the game. */
#define SIZE_CHECK(name, cond) typedef char name[(cond) ? 1 : -1]
SIZE_CHECK(size_ctx, sizeof(RnCtx) == 360);
SIZE_CHECK(size_layer, sizeof(RnLayer) == 56);
SIZE_CHECK(size_layer_out, sizeof(RnLayerOut) == 40 && offsetof(RnLayerOut, range) == 32);
SIZE_CHECK(size_rock, sizeof(RnRock) == 64);
SIZE_CHECK(size_comove, sizeof(RnComove) == 104);
SIZE_CHECK(size_comove_in, sizeof(RnComoveIn) == 144);

/* splitmix64's finaliser: nearby inputs give unrelated outputs. */
static uint64_t mix(uint64_t z) {
	z += 0x9e3779b97f4a7c15ULL;
	z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9ULL;
	z = (z ^ (z >> 27)) * 0x94d049bb133111ebULL;
	return z ^ (z >> 31);
}

static uint64_t key4(uint64_t a, uint64_t b, uint64_t c, uint64_t d) {
	return mix(mix(mix(mix(a) ^ b) ^ c) ^ d);
}

/* The k-th uniform number in [0, 1) drawn from hash h. */
static double unit(uint64_t h, int k) {
	return (double)(mix(h + (uint64_t)(k + 1) * 0x632be59bd9b4e019ULL) >> 11) * (1.0 / 9007199254740992.0);
}

static double wrap_pi(double a) {
	return a - TWO_PI * floor((a + PI) / TWO_PI);
}

static int64_t mod64(int64_t a, int64_t n) {
	int64_t m = a % n;
	return m < 0 ? m + n : m;
}

static double kepler(double gm, double r) {
	return gm > 0 && r > 0 ? sqrt(gm / (r * r * r)) : 0;
}

static int in_band(const RnCtx *c, int b, double r) {
	double lo = b ? c->inner1 : c->inner0, hi = b ? c->outer1 : c->outer0;
	return lo < hi && r >= lo && r <= hi;
}

/* Strip colour and opacity of band b at radius r; no strip reads as opaque white. */
static void strip_at(const RnCtx *c, const uint8_t *s0, const uint8_t *s1, int b, double r, float rgba[4]) {
	const uint8_t *s = b ? s1 : s0;
	int len = b ? c->stripLen1 : c->stripLen0, i, k;
	double lo = b ? c->inner1 : c->inner0, hi = b ? c->outer1 : c->outer0, f;
	if (!s || len <= 0) {
		rgba[0] = rgba[1] = rgba[2] = rgba[3] = 1.0f;
		return;
	}
	f = (r - lo) / (hi - lo) * len;
	i = f >= 0 ? (f < len ? (int)f : len - 1) : 0;
	for (k = 0; k < 4; k++) {
		rgba[k] = s[4 * i + k] / 255.0f;
	}
}

/* The cells [*a, *b] (unwrapped, at most one turn) of a row at radius r that come within
 * horizontal distance reach of the camera's point in the plane; 0 when none do. */
static int span(double r, double rc, double reach, double dpsi, double psiC, int64_t n, int64_t *a, int64_t *b) {
	double dR = r - rc, q = (reach * reach - dR * dR) / (4.0 * r * rc), half;
	if (!(fabs(dR) <= reach)) {
		return 0;
	}
	/* Exact on the circle: d^2 = dR^2 + 4 r rc sin^2(dphi/2); q >= 1 (or rc = 0) is the whole turn. */
	half = q < 1.0 ? 2.0 * asin(sqrt(q)) : PI;
	*a = (int64_t)floor((psiC - half) / dpsi);
	*b = (int64_t)floor((psiC + half) / dpsi);
	if (*b - *a >= n) {
		*b = *a + n - 1;
	}
	return 1;
}

RN_API int rn_abi(void) {
	return 2;
}

RN_API double rn_row_phase(const RnCtx *c, double omega) {
	double p, e, a;
	if (!c) {
		return 0;
	}
	/* omega*ut reaches 1e4 rad at ut ~ 1e9 s: its rounding error is kept and added back after
	 * the turns are taken out, so the angle still moves smoothly to ~1e-15 rad. */
	p = omega * c->ut;
	e = fma(omega, c->ut, -p);
	a = fmod(c->sense * (fmod(p, TWO_PI) + e) + c->fieldOffset, TWO_PI);
	if (a < 0) {
		a += TWO_PI;
	}
	return a < TWO_PI ? a : 0; /* -1e-20 + 2pi rounds to 2pi; NaN gives 0 */
}

RN_API int rn_radii(const float *v, int n, float nx, float ny, float nz, double *rmin, double *rmax) {
	double len = sqrt((double)nx * nx + (double)ny * ny + (double)nz * nz), lo = HUGE_VAL, hi = 0;
	int i;
	if (rmin && rmax) {
		*rmin = *rmax = 0;
	}
	if (!v || n <= 0 || !rmin || !rmax || !(len > 0)) {
		return -1;
	}
	for (i = 0; i < n; i++) {
		double x = v[3 * i], y = v[3 * i + 1], z = v[3 * i + 2], h = (x * nx + y * ny + z * nz) / len, rho;
		x -= h * nx / len;
		y -= h * ny / len;
		z -= h * nz / len;
		rho = sqrt(x * x + y * y + z * z);
		lo = fmin(lo, rho);
		hi = fmax(hi, rho);
	}
	*rmin = lo;
	*rmax = hi;
	return 0;
}

/* ---- CPU rocks ---- */

typedef struct {
	double sMin, sMax, cell, reach, sigma, perCell;
	int shadow;
} RockClass;

static const RockClass classes[3] = {
	{ 1, 6, 40, 600, 200, 1.2, 0 },
	{ 6, 30, 200, 2500, 200, 1.0, 1 },
	{ 30, 120, 700, 6000, 150, 0.8, 1 },
};

static double cam_d2(const RnCtx *c, const RnRock *k) {
	double x = k->px - c->camX, y = k->py - c->camY, z = k->pz - c->camZ;
	return x * x + y * y + z * z;
}

/* Max-heap on the distance to the camera, so the farthest kept rock is o[0]. */
static void sift(const RnCtx *c, RnRock *o, int i, int n) {
	RnRock t = o[i];
	double d = cam_d2(c, &t);
	for (;;) {
		int l = 2 * i + 1;
		double dl;
		if (l >= n) {
			break;
		}
		dl = cam_d2(c, &o[l]);
		if (l + 1 < n) {
			double dr = cam_d2(c, &o[l + 1]);
			if (dr > dl) {
				dl = dr;
				l++;
			}
		}
		if (dl <= d) {
			break;
		}
		o[i] = o[l];
		i = l;
	}
	o[i] = t;
}

/* Rock t of a cell whose hash is g, or 0 where the band or the strip has none. */
static int make_rock(const RnCtx *c, const uint8_t *s0, const uint8_t *s1, int b, const RockClass *q,
		int64_t row, int64_t j, double dpsi, double ph, uint64_t g, RnRock *k) {
	double r = (row + unit(g, 0)) * q->cell, phi, cp, sp, z, w[3], s, u1, a1, a2;
	float col[4];
	if (!in_band(c, b, r)) {
		return 0;
	}
	strip_at(c, s0, s1, b, r, col);
	if (unit(g, 1) >= col[3]) {
		return 0; /* kept with the strip's opacity: alpha 0 keeps none */
	}
	phi = (j + unit(g, 2)) * dpsi + ph;
	cp = cos(phi);
	sp = sin(phi);
	/* Three uniforms summed: near-Gaussian with unit variance, bounded at 3 sigma. */
	z = q->sigma * c->thickness * 2.0 * (unit(g, 3) + unit(g, 4) + unit(g, 5) - 1.5);
	w[0] = c->bodyX + r * (cp * c->axX + sp * c->ayX) + z * c->anX;
	w[1] = c->bodyY + r * (cp * c->axY + sp * c->ayY) + z * c->anY;
	w[2] = c->bodyZ + r * (cp * c->axZ + sp * c->ayZ) + z * c->anZ;
	if ((w[0] - c->camX) * (w[0] - c->camX) + (w[1] - c->camY) * (w[1] - c->camY)
			+ (w[2] - c->camZ) * (w[2] - c->camZ) > q->reach * q->reach) {
		return 0;
	}
	k->px = (float)w[0];
	k->py = (float)w[1];
	k->pz = (float)w[2];
	/* A uniformly random rotation (Shoemake). */
	u1 = unit(g, 6);
	a1 = TWO_PI * unit(g, 7);
	a2 = TWO_PI * unit(g, 8);
	k->qx = (float)(sqrt(1 - u1) * sin(a1));
	k->qy = (float)(sqrt(1 - u1) * cos(a1));
	k->qz = (float)(sqrt(u1) * sin(a2));
	k->qw = (float)(sqrt(u1) * cos(a2));
	/* Log-uniform size; the mesh is one unit across, and rocks are a little uneven. */
	s = q->sMin * pow(q->sMax / q->sMin, unit(g, 9)) * c->sizeScale;
	k->sx = (float)(s * (0.8 + 0.4 * unit(g, 10)));
	k->sy = (float)(s * (0.8 + 0.4 * unit(g, 11)));
	k->sz = (float)s;
	k->tr = col[0];
	k->tg = col[1];
	k->tb = col[2];
	k->ta = col[3];
	k->variant = (int)(unit(g, 12) * 6);
	k->shadow = c->shadows == 1 && q->shadow;
	return 1;
}

RN_API int rn_rocks(const RnCtx *c, const uint8_t *s0, const uint8_t *s1, RnRock *o, int cap, int *dropped) {
	int cnt = 0, heaped = 0, ci, b, i;
	if (!c || !o || !dropped || cap < 0) {
		return -1;
	}
	*dropped = 0;
	for (ci = 0; ci < 3; ci++) {
		const RockClass *q = &classes[ci];
		int visits = 0;
		if (fabs(c->zc) > q->reach + 3.0 * q->sigma * c->thickness) {
			continue;
		}
		for (b = 0; b < 2; b++) {
			double lo = fmax(b ? c->inner1 : c->inner0, c->rc - q->reach);
			double hi = fmin(b ? c->outer1 : c->outer0, c->rc + q->reach);
			uint64_t seed = b ? c->seed1 : c->seed0;
			int64_t row;
			if (!(lo <= hi)) {
				continue;
			}
			/* Rows and cells are fixed in the co-moving ring, so a cell's hash finds the same
			 * rocks every frame. */
			for (row = (int64_t)floor(lo / q->cell); row <= (int64_t)floor(hi / q->cell); row++) {
				double r = (row + 0.5) * q->cell, dpsi, ph;
				int64_t n = (int64_t)(TWO_PI * r / q->cell), j, ja, jb;
				if (r <= 0) {
					continue;
				}
				n = n < 1 ? 1 : n;
				dpsi = TWO_PI / n;
				ph = rn_row_phase(c, kepler(c->gm, r));
				if (!span(r, c->rc, q->reach, dpsi, c->phiC - ph, n, &ja, &jb)) {
					continue;
				}
				for (j = ja; j <= jb && visits < MAX_CELLS; j++, visits++) {
					uint64_t h = key4(seed, (uint64_t)ci, (uint64_t)row, (uint64_t)mod64(j, n));
					int m = (int)(q->perCell * c->density + unit(h, 0)), t;
					for (t = 0; t < m && t < MAX_PER_CELL; t++) {
						RnRock k;
						if (!make_rock(c, s0, s1, b, q, row, j, dpsi, ph, mix(h ^ (uint64_t)(t + 1)), &k)) {
							continue;
						}
						if (cnt < cap) {
							o[cnt++] = k;
							continue;
						}
						++*dropped;
						/* Full: one by one, a nearer rock takes the farthest one's place. */
						if (!c->instanced && cap > 0) {
							if (!heaped) {
								for (i = cnt / 2 - 1; i >= 0; i--) {
									sift(c, o, i, cnt);
								}
								heaped = 1;
							}
							if (cam_d2(c, &k) < cam_d2(c, &o[0])) {
								o[0] = k;
								sift(c, o, 0, cnt);
							}
						}
					}
				}
			}
		}
	}
	if (!c->instanced) {
		/* Heapsort, nearest first: the rocks drawn one by one are the closest. */
		for (i = heaped ? -1 : cnt / 2 - 1; i >= 0; i--) {
			sift(c, o, i, cnt);
		}
		for (i = cnt - 1; i > 0; i--) {
			RnRock t = o[0];
			o[0] = o[i];
			o[i] = t;
			sift(c, o, 0, i);
		}
	}
	return cnt;
}

/* ---- GPU rows ---- */

/* Whether a cell may show: a disc of radius rad around its centre (angle d from the camera
 * on a row of radius r), height +-h about the plane, against the four sides of the view cone. */
static int seen(const RnCtx *c, double m[4][4], double r, double d, double rad, double h) {
	double sh = sin(0.5 * d), x = (r - c->rc) - 2.0 * r * sh * sh, y = r * sin(d), z = -c->zc;
	int k;
	for (k = 0; k < 4; k++) {
		if (m[k][0] * x + m[k][1] * y + m[k][2] * z - rad * m[k][3] - h * fabs(m[k][2]) > 0) {
			return 0;
		}
	}
	return 1;
}

RN_API int rn_gpu_rows(const RnCtx *c, const uint8_t *s0, const uint8_t *s1, const RnLayer *l, float clearR,
		float *rows, int maxRows, RnLayerOut *o) {
	double reach, cell, size, h, m[4][4];
	uint32_t lseed;
	int nr = 0, cpr = 0, b, k;
	if (o) {
		memset(o, 0, sizeof *o);
	}
	if (!c || !l || !rows || !o || maxRows < 0 || !(l->cell > 0) || l->slots <= 0) {
		return -1;
	}
	reach = fmin(l->bandOut, clearR);
	if (!(reach > l->bandIn)) {
		return 0;
	}
	cell = l->cell;
	size = l->sMax * c->sizeScale;
	h = 3.0 * l->sigma * c->thickness + size;
	/* The cone's sides as planes through the camera, m.P <= 0 inside: +-right and +-up against forward. */
	for (k = 0; k < 4; k++) {
		double s = k & 1 ? -1.0 : 1.0, t = k < 2 ? c->tanX : c->tanY;
		m[k][0] = s * (k < 2 ? c->rx : c->ux) - t * c->fx;
		m[k][1] = s * (k < 2 ? c->ry : c->uy) - t * c->fy;
		m[k][2] = s * (k < 2 ? c->rz : c->uz) - t * c->fz;
		m[k][3] = hypot(m[k][0], m[k][1]);
	}
	memcpy(&lseed, &l->seed, sizeof lseed);
	for (b = 0; b < 2; b++) {
		double lo = fmax(b ? c->inner1 : c->inner0, c->rc - reach);
		double hi = fmin(b ? c->outer1 : c->outer0, c->rc + reach);
		uint64_t seed = b ? c->seed1 : c->seed0;
		int64_t row;
		if (!(lo <= hi)) {
			continue;
		}
		for (row = (int64_t)floor(lo / cell); row <= (int64_t)floor(hi / cell); row++) {
			double r = (row + 0.5) * cell, p, dpsi, ph, psiC;
			int64_t n = (int64_t)(TWO_PI * r / cell), j, ja, jb, jn;
			uint64_t rkey = key4(seed, lseed, (uint64_t)row, 0);
			float col[4];
			if (r <= 0 || !in_band(c, b, r)) {
				continue;
			}
			strip_at(c, s0, s1, b, r, col);
			p = fmin(1.0, l->perCell * c->density * col[3] / l->slots);
			if (!(p > 0)) {
				continue;
			}
			n = n < 1 ? 1 : n;
			dpsi = TWO_PI / n;
			ph = rn_row_phase(c, kepler(c->gm, r));
			/* Each row's cells start at an angle of its own, so rows seldom split at the same place. */
			psiC = c->phiC - ph - TWO_PI * unit(rkey, 0);
			if (!span(r, c->rc, reach, dpsi, psiC, n, &ja, &jb)) {
				continue;
			}
			if (l->cull) {
				/* A row meets the (convex) cone in one run of cells: trim both ends to it, then widen by padCells each side. */
				double rad = 0.5 * hypot(cell, r * dpsi) + size;
				int64_t a = ja, e = jb;
				while (a <= e && !seen(c, m, r, (a + 0.5) * dpsi - psiC, rad, h)) {
					a++;
				}
				if (a > e) {
					continue;
				}
				while (!seen(c, m, r, (e + 0.5) * dpsi - psiC, rad, h)) {
					e--;
				}
				ja = a - l->padCells > ja ? a - l->padCells : ja;
				jb = e + l->padCells < jb ? e + l->padCells : jb;
			}
			for (j = ja; j <= jb; j = jn) {
				int64_t cm = mod64(j, n), left = n - cm < BLOCK - cm % BLOCK ? n - cm : BLOCK - cm % BLOCK;
				float *w;
				if (nr == maxRows) {
					memset(o, 0, sizeof *o);
					return -2;
				}
				w = rows + 12 * nr;
				jn = j + left <= jb + 1 ? j + left : jb + 1;
				w[0] = (float)(r - c->rc);
				w[1] = (float)((j * dpsi - psiC) * r);
				w[2] = (float)(dpsi * r);
				w[3] = (float)(jn - j);
				w[4] = (float)r;
				w[5] = (float)ph;
				w[6] = (float)(mix(rkey + (uint64_t)(cm / BLOCK)) & 0xffffff);
				w[7] = (float)(cm % BLOCK);
				w[8] = col[0];
				w[9] = col[1];
				w[10] = col[2];
				w[11] = (float)p;
				cpr = jn - j > cpr ? (int)(jn - j) : cpr;
				nr++;
			}
		}
	}
	if ((double)nr * cpr * l->slots > 2147483647.0) {
		memset(o, 0, sizeof *o);
		return -2;
	}
	o->rows = nr;
	o->cellsPerRow = cpr;
	o->count = nr * cpr * l->slots;
	o->bandOut = (float)reach;
	/* A reach cut short by clearR keeps its outer fade in proportion. */
	o->growOut = reach < l->bandOut ? (float)(l->growOut * (reach - l->bandIn) / (l->bandOut - l->bandIn)) : l->growOut;
	o->sigma = l->sigma * c->thickness;
	o->range = reach;
	return nr;
}

/* ---- Co-move ---- */

RN_API void rn_comove_reset(RnComove *s, const double *xW, double ut) {
	if (!s) {
		return;
	}
	memset(s, 0, sizeof *s);
	if (xW) {
		s->trackX = xW[0];
		s->trackY = xW[1];
		s->trackZ = xW[2];
	}
	s->lastTrackUt = ut;
	s->init = 1;
}

RN_API double rn_comove_update(RnComove *s, const RnComoveIn *in) {
	double t, tx, ty, tz, tl, bx, by, bz, hs, px, py, pz, r, psi, dt, rate, kep, target;
	if (!s || !in) {
		return 0;
	}
	if (!in->coMove || !in->hasShip) {
		s->xAcc = s->coBias = 0;
		s->psiValid = 0;
		return 0;
	}
	if (!s->init) {
		double x[3] = { in->xX, in->xY, in->xZ };
		rn_comove_reset(s, x, in->ut);
	}
	/* The tracked direction, projected into today's plane, is where the ship's angle counts from. */
	t = s->trackX * in->nX + s->trackY * in->nY + s->trackZ * in->nZ;
	tx = s->trackX - t * in->nX;
	ty = s->trackY - t * in->nY;
	tz = s->trackZ - t * in->nZ;
	tl = sqrt(tx * tx + ty * ty + tz * tz);
	hs = in->shipX * in->nX + in->shipY * in->nY + in->shipZ * in->nZ;
	px = in->shipX - hs * in->nX;
	py = in->shipY - hs * in->nY;
	pz = in->shipZ - hs * in->nZ;
	r = sqrt(px * px + py * py + pz * pz);
	if (!(tl > 0) || !(r > 0)) {
		return s->xAcc;
	}
	tx /= tl;
	ty /= tl;
	tz /= tl;
	bx = in->nY * tz - in->nZ * ty;
	by = in->nZ * tx - in->nX * tz;
	bz = in->nX * ty - in->nY * tx;
	psi = atan2(px * bx + py * by + pz * bz, px * tx + py * ty + pz * tz);
	dt = in->ut - s->lastTrackUt;
	if (s->psiValid) {
		if (!(dt > 0)) {
			return s->xAcc; /* paused */
		}
		/* The ship's rate about the axis, less any turn of the frame itself. */
		rate = (wrap_pi(psi - s->lastPsi) - wrap_pi(in->frameRot - s->lastFrameRot)) / dt;
		kep = kepler(in->gm, r);
		target = rate - in->sense * kep;
		s->coBias += (target - s->coBias) * (in->seconds > 0 ? 1.0 - exp(-dt / in->seconds) : 1.0);
		s->xAcc = fmod(s->xAcc + s->coBias * dt, TWO_PI);
		s->drift = rate;
		s->lastAv = rate * r;
		s->lastRel = (in->sense * kep + s->coBias - rate) * r;
	}
	s->lastPsi = psi;
	s->lastFrameRot = in->frameRot;
	s->lastTrackUt = in->ut;
	s->psiValid = s->frameValid = 1;
	return s->xAcc;
}

/* ---- Noise ---- */

static double fade(double t) {
	return t * t * t * (t * (t * 6 - 15) + 10);
}

static double lerp(double a, double b, double t) {
	return a + (b - a) * t;
}

/* Value noise at p (volume units), f lattice cells per unit: the lattice wraps at f, so the
 * noise repeats every unit along each axis. */
static double vnoise(uint64_t seed, double x, double y, double z, int64_t f) {
	double fx = x * f, fy = y * f, fz = z * f, v[8];
	int64_t ix = (int64_t)floor(fx), iy = (int64_t)floor(fy), iz = (int64_t)floor(fz);
	double tx = fade(fx - ix), ty = fade(fy - iy), tz = fade(fz - iz);
	int k;
	for (k = 0; k < 8; k++) {
		uint64_t cx = (uint64_t)mod64(ix + (k & 1), f), cy = (uint64_t)mod64(iy + ((k >> 1) & 1), f);
		uint64_t cz = (uint64_t)mod64(iz + (k >> 2), f);
		v[k] = (double)(mix(seed ^ (cx * 0x9e3779b97f4a7c15ULL + cy * 0xc2b2ae3d27d4eb4fULL + cz * 0x165667b19e3779f9ULL)) >> 11)
			* (1.0 / 9007199254740992.0);
	}
	return lerp(lerp(lerp(v[0], v[1], tx), lerp(v[2], v[3], tx), ty),
		lerp(lerp(v[4], v[5], tx), lerp(v[6], v[7], tx), ty), tz);
}

/* Four octaves, 4 to 32 lattice cells per period, in [0, 1]. */
static double fbm(uint64_t seed, double x, double y, double z) {
	double sum = 0, amp = 1, norm = 0;
	int64_t f;
	for (f = 4; f <= 32; f *= 2) {
		sum += amp * vnoise(mix(seed + (uint64_t)f), x, y, z, f);
		norm += amp;
		amp *= 0.5;
	}
	return sum / norm;
}

RN_API int rn_noise_slice(uint8_t *o, int len, int n, int k, int seed) {
	int x, y, ch;
	if (!o || n <= 0 || k < 0 || k >= n) {
		return -1;
	}
	if ((double)n * n * n * 4 > len) {
		return -2;
	}
	o += (size_t)k * n * n * 4;
	for (y = 0; y < n; y++) {
		for (x = 0; x < n; x++) {
			for (ch = 0; ch < 4; ch++) {
				/* One independent field per channel. */
				double v = fbm(mix((uint64_t)(uint32_t)seed * 4 + (uint64_t)ch), (double)x / n, (double)y / n, (double)k / n);
				*o++ = (uint8_t)(v * 255.0 + 0.5);
			}
		}
	}
	return 0;
}

/* ---- Self-test ---- */

/* A 6 km band around the camera, 1e8 m out, the ring plane z = 0, the body 1e8 m along -x. */
static RnCtx test_ctx(void) {
	RnCtx c;
	memset(&c, 0, sizeof c);
	c.inner0 = 1e8 - 3000;
	c.outer0 = 1e8 + 3000;
	c.seed0 = 12345;
	c.bodyX = -1e8;
	c.axX = c.ayY = c.anZ = 1;
	c.rc = 1e8;
	c.gm = 3.8e16;
	c.sense = 1;
	c.density = c.thickness = c.sizeScale = 1;
	return c;
}

RN_API int rn_selftest(void) {
	float v[3 * 9];
	double rmin, rmax, a, off = 0, x[3] = { 1, 0, 0 };
	uint8_t s[4 * 4 * 4 * 4], s2[4 * 4 * 4 * 4];
	RnRock rk[32];
	RnCtx c = test_ctx();
	RnComove st;
	RnComoveIn in;
	int i, n, dropped;
	/* 1: a circle of radius 3 about the z axis, 5 up, and one point at radius 1. */
	for (i = 0; i < 8; i++) {
		v[3 * i] = (float)(3 * cos(i * PI / 4));
		v[3 * i + 1] = (float)(3 * sin(i * PI / 4));
		v[3 * i + 2] = 5;
	}
	v[24] = 1;
	v[25] = 0;
	v[26] = -2;
	if (rn_radii(v, 9, 0, 0, 2, &rmin, &rmax) != 0 || fabs(rmin - 1) > 1e-6 || fabs(rmax - 3) > 1e-6
			|| rn_radii(v, 9, 0, 0, 0, &rmin, &rmax) != -1) {
		return 1;
	}
	/* 2: a 1000 s period a quarter turn past 1e6 turns, backwards, plus 0.5. */
	c.ut = 1e9 + 250;
	c.sense = -1;
	c.fieldOffset = 0.5;
	a = rn_row_phase(&c, TWO_PI / 1000);
	if (!(a >= 0 && a < TWO_PI) || fabs(a - (TWO_PI - PI / 2 + 0.5)) > 1e-6) {
		return 2;
	}
	/* 3: noise repeats a unit away on every axis, and a slice comes out the same twice. */
	if (fabs(fbm(7, 0.3, 0.7, 0.1) - fbm(7, 1.3, -0.3, 2.1)) > 1e-12
			|| rn_noise_slice(s, sizeof s, 4, 1, 7) != 0 || rn_noise_slice(s2, sizeof s2, 4, 1, 7) != 0
			|| memcmp(s + 64, s2 + 64, 64) != 0 || rn_noise_slice(s, sizeof s - 1, 4, 1, 7) != -2) {
		return 3;
	}
	/* 4: the 32 nearest rocks, all in the band, nearest first. */
	c = test_ctx();
	n = rn_rocks(&c, NULL, NULL, rk, 32, &dropped);
	if (n != 32 || dropped <= 0) {
		return 4;
	}
	for (i = 0; i < n; i++) {
		double r = hypot(rk[i].px - c.bodyX, rk[i].py - c.bodyY);
		if (r < c.inner0 - 0.01 || r > c.outer0 + 0.01 || (i > 0 && cam_d2(&c, &rk[i]) < cam_d2(&c, &rk[i - 1]))) {
			return 4;
		}
	}
	/* 5: a ship at circular speed leaves the field still. */
	memset(&in, 0, sizeof in);
	in.nZ = in.xX = in.yY = 1;
	in.gm = c.gm;
	in.sense = 1;
	in.seconds = 5;
	in.coMove = in.hasShip = 1;
	rn_comove_reset(&st, x, 0);
	for (i = 0; i <= 50; i++) {
		in.ut = i * 0.1;
		a = kepler(in.gm, 2e7) * in.ut;
		in.shipX = 2e7 * cos(a);
		in.shipY = 2e7 * sin(a);
		off = rn_comove_update(&st, &in);
	}
	if (fabs(off) > 1e-9 || fabs(st.coBias) > 1e-10) {
		return 5;
	}
	return 0;
}
