/*
 * Stand-in for winmm.dll, the Windows sound-device API, which is not on this machine.
 * Mono loads it as libwinmm.so from LD_LIBRARY_PATH.  Only the calls CDevWave makes.
 * Two output devices (0, 1) and WAVE_MAPPER (-1, plays on device 0), all 44.1 kHz stereo 16-bit.
 * Each open handle plays its queue in order at real speed on a thread of its own and
 * appends the samples, scaled by the device's volume, to $WINMM_STUB_OUT/waveout<N>.pcm.
 * A played buffer, and each buffer still queued at waveOutReset, is posted to the window
 * as MM_WOM_DONE through System.Windows.Forms' XplatUI.PostMessage (mono's embedding API).
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

void *mono_domain_get(void);
void *mono_thread_attach(void *domain);
void mono_thread_detach(void *thread);
void *mono_threads_enter_gc_safe_region(void **stackdata);
void mono_threads_exit_gc_safe_region(void *cookie, void **stackdata);
void *mono_threads_enter_gc_unsafe_region(void **stackdata);
void mono_threads_exit_gc_unsafe_region(void *cookie, void **stackdata);
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define WAVE_MAPPER 0xFFFFFFFFu
#define CALLBACK_WINDOW 0x00010000u
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define MM_WOM_DONE 0x3BD
#define NUM_DEVS 2
#define NUM_HANDLES 8

typedef struct
{
  uint16_t wFormatTag;
  uint16_t nChannels;
  uint32_t nSamplesPerSec;
  uint32_t nAvgBytesPerSec;
  uint16_t nBlockAlign;
  uint16_t wBitsPerSample;
  uint16_t cbSize;
} WAVEFORMATEX;

typedef struct wavehdr
{
  char *lpData;
  uint32_t dwBufferLength;
  uint32_t dwBytesRecorded;
  uintptr_t dwUser;
  uint32_t dwFlags;
  uint32_t dwLoops;
  struct wavehdr *lpNext;
  uintptr_t reserved;
} WAVEHDR;

typedef struct
{
  uint16_t wMid;
  uint16_t wPid;
  uint32_t vDriverVersion;
  char szPname[32];
  uint32_t dwFormats;
  uint16_t wChannels;
  uint16_t wReserved1;
  uint32_t dwSupport;
} WAVEOUTCAPS;

struct waveout
{
  int open;
  int closing;
  int dev;
  unsigned gen;
  intptr_t hwnd;
  void *domain;
  uint32_t bytesPerSec;
  uint16_t channels;
  WAVEHDR *head;
  WAVEHDR *tail;
  FILE *out;
  pthread_t thread;
  pthread_cond_t cond;
};

static pthread_mutex_t lock=PTHREAD_MUTEX_INITIALIZER;
static uint32_t volumes[NUM_DEVS]={0xFFFFFFFFu, 0xFFFFFFFFu};
static struct waveout outs[NUM_HANDLES];

static struct waveout *Handle(void *hwo)
{
  struct waveout *w=hwo;
  if(w<outs || w>=outs+NUM_HANDLES || !w->open)
    return NULL;
  return w;
}

static void Post(struct waveout *w, WAVEHDR *h)
{
  static void *method;
  int msg=MM_WOM_DONE;
  intptr_t wparam=(intptr_t)w;
  intptr_t lparam=(intptr_t)h;
  void *args[4]={&w->hwnd, &msg, &wparam, &lparam};
  void *exc=NULL;
  void *stackdata;
  void *cookie;

  h->dwFlags=(h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
  if(!w->hwnd)
    return;
  /* managed code runs in GC-unsafe mode; the caller may be in a P/Invoke or a blocking wait */
  cookie=mono_threads_enter_gc_unsafe_region(&stackdata);
  if(!method)
  {
    void *image=mono_image_loaded("System.Windows.Forms");
    void *klass=image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
    method=klass ? mono_class_get_method_from_name(klass, "PostMessage", 4) : NULL;
  }
  if(method)
    mono_runtime_invoke(method, NULL, args, &exc);
  mono_threads_exit_gc_unsafe_region(cookie, &stackdata);
}

static void Output(struct waveout *w, WAVEHDR *h)
{
  uint32_t i;
  uint32_t vol=volumes[w->dev];
  if(!w->out)
    return;
  for(i=0; i+1<h->dwBufferLength; i+=2)
  {
    int16_t s;
    uint32_t v=(i/2)%w->channels==0 ? (vol & 0xFFFF) : (vol>>16);
    memcpy(&s, h->lpData+i, 2);
    s=(int16_t)((int32_t)s*(int32_t)v/0xFFFF);
    fwrite(&s, 2, 1, w->out);
  }
  fflush(w->out);
}

static void *Play(void *arg)
{
  struct waveout *w=arg;
  void *thread=mono_thread_attach(w->domain);
  void *stackdata;
  /* blocked in the waits below, the thread must not hold up the GC's stop-the-world */
  void *cookie=mono_threads_enter_gc_safe_region(&stackdata);

  pthread_mutex_lock(&lock);
  while(!w->closing)
  {
    WAVEHDR *h=w->head;
    unsigned gen=w->gen;
    struct timespec end;
    uint64_t ns;
    int rc=0;

    if(!h)
    {
      pthread_cond_wait(&w->cond, &lock);
      continue;
    }
    ns=(uint64_t)h->dwBufferLength*1000000000u/w->bytesPerSec;
    clock_gettime(CLOCK_REALTIME, &end);
    ns+=end.tv_nsec;
    end.tv_sec+=ns/1000000000u;
    end.tv_nsec=ns%1000000000u;
    while(rc!=ETIMEDOUT && w->gen==gen && !w->closing)
      rc=pthread_cond_timedwait(&w->cond, &lock, &end);
    if(w->gen!=gen || w->closing)
      continue;
    Output(w, h);
    w->head=h->lpNext;
    if(!w->head)
      w->tail=NULL;
    Post(w, h);
  }
  pthread_mutex_unlock(&lock);
  mono_threads_exit_gc_safe_region(cookie, &stackdata);
  mono_thread_detach(thread);
  return NULL;
}

uint32_t waveOutGetNumDevs(void)
{
  return NUM_DEVS;
}

uint32_t waveOutGetDevCaps(uintptr_t id, WAVEOUTCAPS *caps, uint32_t size)
{
  if(id!=(uintptr_t)-1 && id>=NUM_DEVS)
    return MMSYSERR_BADDEVICEID;
  memset(caps, 0, size);
  if(id==(uintptr_t)-1)
    snprintf(caps->szPname, sizeof caps->szPname, "stand-in mapper");
  else
    snprintf(caps->szPname, sizeof caps->szPname, "stand-in device %d", (int)id);
  caps->dwFormats=0x800;
  caps->wChannels=2;
  return 0;
}

uint32_t waveOutGetVolume(void *hwo, uint32_t *volume)
{
  struct waveout *w;
  pthread_mutex_lock(&lock);
  w=Handle(hwo);
  if(w)
    *volume=volumes[w->dev];
  pthread_mutex_unlock(&lock);
  return w ? 0 : MMSYSERR_INVALHANDLE;
}

uint32_t waveOutSetVolume(void *hwo, uint32_t volume)
{
  struct waveout *w;
  pthread_mutex_lock(&lock);
  w=Handle(hwo);
  if(w)
    volumes[w->dev]=volume;
  pthread_mutex_unlock(&lock);
  return w ? 0 : MMSYSERR_INVALHANDLE;
}

uint32_t waveOutOpen(void **phwo, uint32_t id, WAVEFORMATEX *fmt, intptr_t callback, intptr_t instance, uint32_t flags)
{
  int i;
  struct waveout *w=NULL;
  const char *dir=getenv("WINMM_STUB_OUT");

  if(id!=WAVE_MAPPER && id>=NUM_DEVS)
    return MMSYSERR_BADDEVICEID;
  pthread_mutex_lock(&lock);
  for(i=0; i<NUM_HANDLES && !w; i++)
    if(!outs[i].open)
      w=&outs[i];
  if(!w)
  {
    pthread_mutex_unlock(&lock);
    return MMSYSERR_ALLOCATED;
  }
  memset(w, 0, sizeof *w);
  w->open=1;
  w->dev=id==WAVE_MAPPER ? 0 : (int)id;
  w->hwnd=(flags & CALLBACK_WINDOW) ? callback : 0;
  w->domain=mono_domain_get();
  w->bytesPerSec=fmt->nAvgBytesPerSec;
  w->channels=fmt->nChannels;
  if(dir)
  {
    char path[4096];
    snprintf(path, sizeof path, "%s/waveout%d.pcm", dir, w->dev);
    w->out=fopen(path, "ab");
  }
  pthread_cond_init(&w->cond, NULL);
  pthread_create(&w->thread, NULL, Play, w);
  *phwo=w;
  pthread_mutex_unlock(&lock);
  return 0;
}

uint32_t waveOutClose(void *hwo)
{
  struct waveout *w;
  pthread_mutex_lock(&lock);
  w=Handle(hwo);
  if(w)
  {
    w->closing=1;
    pthread_cond_signal(&w->cond);
  }
  pthread_mutex_unlock(&lock);
  if(!w)
    return MMSYSERR_INVALHANDLE;
  pthread_join(w->thread, NULL);
  pthread_mutex_lock(&lock);
  if(w->out)
    fclose(w->out);
  pthread_cond_destroy(&w->cond);
  w->open=0;
  pthread_mutex_unlock(&lock);
  return 0;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *h, uint32_t size)
{
  if(!Handle(hwo))
    return MMSYSERR_INVALHANDLE;
  h->dwFlags|=WHDR_PREPARED;
  return 0;
}

uint32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *h, uint32_t size)
{
  if(!Handle(hwo))
    return MMSYSERR_INVALHANDLE;
  h->dwFlags&=~WHDR_PREPARED;
  return 0;
}

uint32_t waveOutWrite(void *hwo, WAVEHDR *h, uint32_t size)
{
  struct waveout *w;
  pthread_mutex_lock(&lock);
  w=Handle(hwo);
  if(w)
  {
    h->dwFlags=(h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext=NULL;
    if(w->tail)
      w->tail->lpNext=h;
    else
      w->head=h;
    w->tail=h;
    pthread_cond_signal(&w->cond);
  }
  pthread_mutex_unlock(&lock);
  return w ? 0 : MMSYSERR_INVALHANDLE;
}

uint32_t waveOutReset(void *hwo)
{
  struct waveout *w;
  pthread_mutex_lock(&lock);
  w=Handle(hwo);
  if(w)
  {
    WAVEHDR *h=w->head;
    w->head=w->tail=NULL;
    w->gen++;
    while(h)
    {
      WAVEHDR *next=h->lpNext;
      Post(w, h);
      h=next;
    }
    pthread_cond_signal(&w->cond);
  }
  pthread_mutex_unlock(&lock);
  return w ? 0 : MMSYSERR_INVALHANDLE;
}
