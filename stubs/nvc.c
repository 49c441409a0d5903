/* Stand-in for the native voice converter nvc, which can't be had here: a small working converter
   at 24000 Hz over Debian's libsptk-dev. Each 5 ms hop: mel-cepstral analysis, its envelope warped by
   the set alpha, an excitation at the moved F0 (pulses where voiced, noise where not), MLSA synthesis.
   Only the functions EasyVCMain declares. */
#include <stdio.h>
#include <SPTK.h>
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Debian's libSPTK.a is not built for a shared object: the build keeps its symbols local
   (--exclude-libs), and its PC-relative uses of stderr link to this hidden copy, opened at load. */
__attribute__((visibility("hidden"))) FILE *stderr;
__attribute__((constructor)) static void openStderr(void) { stderr = fdopen(2, "w"); }

#define FS 24000
#define HOP 120
#define WIN 1024
#define ORDER 24
#define PD 4
#define ANALYSIS_ALPHA 0.466
#define MIN_LAG (FS / 500)
#define MAX_LAG (FS / 60)

typedef struct {
  pthread_mutex_t lock;
  pthread_t thread;
  int running, stop;
  double *in, *out; /* in[pos] starts the next hop */
  int inLength, inCapacity, pos, outLength, outCapacity;
  double micVolume, alpha, pitchMul, pitchAdd, volume;
  double d[3 * (PD + 1) + PD * (ORDER + 2)], phase;
  unsigned long seed;
} Nvc;

/* SPTK's window, mcep and freqt keep static buffers */
static pthread_mutex_t sptkLock = PTHREAD_MUTEX_INITIALIZER;

static void append(double **buffer, int *length, int *capacity, const double *x, int n) {
  if (*length + n > *capacity) {
    *capacity = (*length + n) * 2;
    *buffer = realloc(*buffer, *capacity * sizeof **buffer);
  }
  memcpy(*buffer + *length, x, n * sizeof **buffer);
  *length += n;
}

/* F0 by normalised autocorrelation over 60-500 Hz: the shortest lag near the best; 0 if unvoiced */
static double estimateF0(const double *x) {
  double r[MAX_LAG + 2] = {0}, best = 0;
  int lag, k;
  for (lag = MIN_LAG; lag <= MAX_LAG; lag++) {
    double xy = 0, xx = 0, yy = 0;
    for (k = 0; k + lag < WIN; k++) {
      xy += x[k] * x[k + lag];
      xx += x[k] * x[k];
      yy += x[k + lag] * x[k + lag];
    }
    r[lag] = xx * yy > 1e-12 ? xy / sqrt(xx * yy) : 0;
    if (r[lag] > best) best = r[lag];
  }
  if (best < 0.5) return 0;
  for (lag = MIN_LAG; lag <= MAX_LAG; lag++)
    if (r[lag] >= 0.9 * best && r[lag] >= r[lag - 1] && r[lag] >= r[lag + 1]) break;
  return (double)FS / lag;
}

/* Converts the next hop, called and returning with the lock held; pad lets the window run past the
   input's end. Returns 0 when there is not enough input. */
static int convertHop(Nvc *v, int pad) {
  double x[WIN], w[WIN], mc[ORDER + 1], warped[ORDER + 1], b[ORDER + 1], y[HOP], f0, pitchMul, pitchAdd, alpha, volume;
  int centre = v->pos + HOP / 2, n = v->inLength - v->pos < HOP ? v->inLength - v->pos : HOP, i;
  if (n <= 0 || (!pad && v->inLength < centre + WIN / 2)) return 0;
  for (i = 0; i < WIN; i++) {
    int k = centre - WIN / 2 + i;
    x[i] = k >= 0 && k < v->inLength ? v->in[k] * v->micVolume : 0;
  }
  v->pos += n;
  if (v->pos > 8 * WIN) {
    int drop = v->pos - WIN;
    memmove(v->in, v->in + drop, (v->inLength - drop) * sizeof *v->in);
    v->inLength -= drop;
    v->pos -= drop;
  }
  pitchMul = v->pitchMul;
  pitchAdd = v->pitchAdd;
  alpha = v->alpha;
  volume = v->volume;
  pthread_mutex_unlock(&v->lock);

  f0 = estimateF0(x);
  if (f0 > 0) f0 = pitchMul * f0 + pitchAdd;
  memcpy(w, x, sizeof w);
  pthread_mutex_lock(&sptkLock);
  window(BLACKMAN, w, WIN, 1);
  mcep(w, WIN, mc, ORDER, ANALYSIS_ALPHA, 2, 30, 0.001, 1, 1e-8, 0.0, 0);
  /* the envelope as if analysed at alpha: a higher alpha moves it up */
  freqt(mc, ORDER, warped, ORDER, (alpha - ANALYSIS_ALPHA) / (1 - ANALYSIS_ALPHA * alpha));
  pthread_mutex_unlock(&sptkLock);
  mc2b(warped, b, ORDER, ANALYSIS_ALPHA);
  for (i = 0; i < n; i++) {
    double e;
    if (f0 > 0) {
      v->phase += f0 / FS;
      e = v->phase >= 1 ? sqrt(FS / f0) : 0;
      v->phase -= floor(v->phase);
    } else {
      e = nrandom(&v->seed);
    }
    y[i] = volume * mlsadf(e * exp(b[0]), b, ORDER, ANALYSIS_ALPHA, PD, v->d);
  }

  pthread_mutex_lock(&v->lock);
  append(&v->out, &v->outLength, &v->outCapacity, y, n);
  return 1;
}

static void *work(void *arg) {
  Nvc *v = arg;
  pthread_mutex_lock(&v->lock);
  while (!v->stop) {
    if (!convertHop(v, 0)) {
      pthread_mutex_unlock(&v->lock);
      usleep(1000);
      pthread_mutex_lock(&v->lock);
    }
  }
  pthread_mutex_unlock(&v->lock);
  return NULL;
}

void *nvc_init(void) {
  Nvc *v = calloc(1, sizeof *v);
  pthread_mutex_init(&v->lock, NULL);
  v->micVolume = v->pitchMul = v->volume = 1;
  v->alpha = ANALYSIS_ALPHA;
  v->seed = 1;
  return v;
}

/* harvest and stoneMask choose the maker's F0 methods; the one estimator here serves both */
void nvc_setValues(Nvc *v, int harvest, int stoneMask, double micVolume, double simpleAlpha,
                   double simplePitchMul, double simplePitchAdd, double volume) {
  pthread_mutex_lock(&v->lock);
  v->micVolume = micVolume;
  v->alpha = simpleAlpha;
  v->pitchMul = simplePitchMul;
  v->pitchAdd = simplePitchAdd;
  v->volume = volume;
  pthread_mutex_unlock(&v->lock);
}

void nvc_startMainThread(Nvc *v) {
  if (!v->running) v->running = pthread_create(&v->thread, NULL, work, v) == 0;
}

void nvc_setFrame(Nvc *v, const double *data, int length) {
  pthread_mutex_lock(&v->lock);
  append(&v->in, &v->inLength, &v->inCapacity, data, length);
  pthread_mutex_unlock(&v->lock);
}

int nvc_resultCount(Nvc *v) {
  int count;
  pthread_mutex_lock(&v->lock);
  count = v->outLength;
  pthread_mutex_unlock(&v->lock);
  return count;
}

int nvc_getResult(Nvc *v, double *data, int length) {
  pthread_mutex_lock(&v->lock);
  if (length > v->outLength) length = v->outLength;
  memcpy(data, v->out, length * sizeof *data);
  memmove(v->out, v->out + length, (v->outLength - length) * sizeof *data);
  v->outLength -= length;
  pthread_mutex_unlock(&v->lock);
  return length;
}

/* Converts all that is buffered, the last hop padded. */
void nvc_execMainAll(Nvc *v) {
  pthread_mutex_lock(&v->lock);
  while (convertHop(v, 1));
  pthread_mutex_unlock(&v->lock);
}

void nvc_dispose(Nvc *v) {
  pthread_mutex_lock(&v->lock);
  v->stop = 1;
  pthread_mutex_unlock(&v->lock);
  if (v->running) pthread_join(v->thread, NULL);
  free(v->in);
  free(v->out);
  free(v);
}
