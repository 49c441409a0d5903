/* Stand-in for the native resampler library SptkDll, which can't be had here: FIR resamplers over
   the lpfcoef.AtoB coefficient files of Debian's sptk package (one coefficient per line, DC gain B).
   Only the functions EasyVCMain declares. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
  int a, b, n;
  double *h;
} Resampler;

static char dsDir[4096], usDir[4096];

static Resampler *load(const char *dir, int a, int b, const char *suffix) {
  char path[4200];
  double c;
  FILE *f;
  Resampler *r;
  snprintf(path, sizeof path, "%s/lpfcoef.%dto%d%s", dir, a, b, suffix);
  if (!(f = fopen(path, "r"))) return NULL;
  r = calloc(1, sizeof *r);
  r->a = a;
  r->b = b;
  while (fscanf(f, "%lf", &c) == 1) {
    r->h = realloc(r->h, (r->n + 1) * sizeof *r->h);
    r->h[r->n++] = c;
  }
  fclose(f);
  return r;
}

/* Upsamples by B (zeros between), filters with the centred coefficients and keeps every A-th
   sample; samples past either end count as the nearest end sample. */
static int run(Resampler *r, const double *x, int n, double *y) {
  int m, i, k;
  if (!r || n <= 0) return 0;
  m = (int)((long long)n * r->b / r->a);
  for (i = 0; i < m; i++) {
    long long j = (long long)i * r->a + (r->n - 1) / 2;
    double s = 0;
    for (k = (int)(j % r->b); k < r->n; k += r->b) {
      long long q = (j - k) / r->b;
      s += r->h[k] * x[q < 0 ? 0 : q >= n ? n - 1 : q];
    }
    y[i] = s;
  }
  return m;
}

static void dispose(Resampler *r) {
  if (r) free(r->h);
  free(r);
}

void sptk_setLIB_ds(const char *dir) { snprintf(dsDir, sizeof dsDir, "%s", dir); }
void sptk_setLIB_us(const char *dir) { snprintf(usDir, sizeof usDir, "%s", dir); }
/* type 21, 32, 43 or 74: the A:B of lpfcoef.AtoB */
void *sptk_ds_init(int type) { return load(dsDir, type / 10, type % 10, ""); }
/* type "23S", "35", "45" or "57"; "23S" reads lpfcoef.2to3s */
void *sptk_us_init(const char *type) { return load(usDir, type[0] - '0', type[1] - '0', type[2] == 'S' ? "s" : ""); }
int sptk_ds_exec(void *h, const double *x, int n, double *y) { return run(h, x, n, y); }
int sptk_us_exec(void *h, const double *x, int n, double *y) { return run(h, x, n, y); }
void sptk_ds_dispose(void *h) { dispose(h); }
void sptk_us_dispose(void *h) { dispose(h); }
