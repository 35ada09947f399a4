/* Stand-in for the INNO-SPEC RedEye camera and its native library GBFPA.dll, which are not here.
 * It exports only the functions that src/Wrapper.cs calls, with Wrapper.cs's structs and error
 * codes, and simulates one camera a connection. The camera is described at connect by the
 * optional environment variables GBFPA_ROI ("left top width height"), GBFPA_WL and GBFPA_SC (the
 * wavelength and smile coefficients "I C1 C2 C3"; an empty GBFPA_SC gives none) and GBFPA_TEMP
 * (sensor temperature in degrees Celsius) and GBFPA_FRAMES (how many frames a stream sends before the
 * camera goes quiet, as one whose link has dropped; default no limit). */
#include <math.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef enum {
  GBErr_OK = 0x0000,
  GBErr_FunBusy = 0x0005,
  GBErr_DevHandleNA = 0x0011,
  GBErr_RegNA = 0x0024,
  GBErr_ValInvalid = 0x0029
} teGBError;

typedef enum { ROILeft = 4, ROITop = 5, ROIWidth = 6, ROIHeight = 7, Shutter = 15, End = 23 } teGBReg;

typedef struct { int32_t Value; int32_t Valid; } tstGBInfoItemI;
typedef struct { float Value; int32_t Valid; } tstGBInfoItemF;

typedef struct {
  tstGBInfoItemI Ver_FPGAb_To_Img_DRot[24]; /* the 24 items from Ver_FPGAb to Img_DRot */
  tstGBInfoItemF WL[4];                     /* WL_I, WL_C1, WL_C2, WL_C3 */
  tstGBInfoItemF SC[4];                     /* SC_I, SC_C1, SC_C2, SC_C3 */
  tstGBInfoItemI NetD_IP_To_ExBo_FanA_SetB[21];
} tstGBInfo;

typedef struct {
  tstGBInfoItemI Temp_SysOK;
  tstGBInfoItemF Temp_CldTr, Temp_Sens, Temp_Board, Temp_Optics, Hum_Cam;
} tstGBStatus;

typedef struct {
  bool UseCudaIfAvailable, HasCudaBeenUsed;
  int16_t PixelBitShift;
  bool MissingPixelCorrection, Histogram, DarkSubtraction;
  uint16_t DarkSubtracitonOffset;
  int32_t DataMode;
  bool SmileCorrection;
  int32_t SmoothingBeforeDer, Derivation, SmoothingDer, SmoothingAfterDer;
  bool CreateByteArray;
  float ByteArrayMinimum, ByteArrayMaximum;
  bool MinMaxNormalization;
  int32_t ErrorCode;
} tstGBPostProcessing;

typedef struct {
  uint32_t ImageNr, ProcImages;
  uint16_t Left, Top, Width, Height, Bits;
  uint32_t Averaged, PixelCount, ImagesLost, ImagesIncomplete, ImagesUnclaimed;
  teGBError Error;
  tstGBPostProcessing PostProcessing;
  void *ImageDataOrig16, *ImageData8, *ImageData16, *ImageDataF, *Histogram;
  bool IsValidImageDataOrig16, IsValidImageData8, IsValidImageData16, IsValidImageDataF, IsValidHistogram;
  double DurCudaMemHostToDevice, DurBitShift, DurMissingPixelCorr, DurHistogram, DurDefaultRotation,
      DurDarkSubtraction, DurDataMode, DurSmileCorrection, DurSmoothingBefore, DurDerivation,
      DurSmoothingAfter, DurCreateByteArray, DurMinMaxNormalization, DurCudaMemDeviceToHost;
  int32_t Gain;
  double Exposure;
} tstGBImageInfo;

typedef void (*delImgCB)(tstGBImageInfo* stII);

#define CONTROL_MAGIC 0x4342u /* marks a live control handle */
#define STREAM_MAGIC 0x5342u  /* marks a live stream handle */
#define DEAD_TIME_MS 2.0
#define DARK_LEVEL 64

/* Handles are never freed: a released one has its mark cleared, so it is still recognised. */
typedef struct {
  uint32_t Magic;
  int32_t Registers[End];
  double Exposure; /* ms */
  float Temperature;
  uint32_t Frames; /* 0: no limit */
  tstGBInfo Info;
} tstGBControl;

typedef struct {
  uint32_t Magic;
  tstGBControl* Control;
  tstGBPostProcessing PostProcessing;
  bool Streaming, Aborting;
  uint32_t Count, Delay;
  delImgCB ImgCB;
  pthread_t Thread;
} tstGBStream;

static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t Wake = PTHREAD_COND_INITIALIZER;

static tstGBControl* Control(void* CHnd) {
  tstGBControl* control = CHnd;
  return control && control->Magic == CONTROL_MAGIC ? control : NULL;
}

static tstGBStream* Stream(void* SHnd) {
  tstGBStream* stream = SHnd;
  return stream && stream->Magic == STREAM_MAGIC ? stream : NULL;
}

static void ReadCoefficients(const char* name, const char* defaults, tstGBInfoItemF* items) {
  const char* text = getenv(name);
  float values[4] = {0};
  int count = sscanf(text ? text : defaults, "%f %f %f %f", &values[0], &values[1], &values[2], &values[3]);
  for (int i = 0; i < 4; i++) {
    items[i].Value = values[i];
    items[i].Valid = i < count;
  }
}

/* The smile shift at a sensor row, rounded up to a whole pixel and then to a multiple of 4. */
static int SmileShift(const tstGBInfoItemF* sc, int row) {
  float v = (float)row;
  int shift = (int)ceilf(sc[0].Value + sc[1].Value * v + sc[2].Value * v * v + sc[3].Value * v * v * v);
  return (shift + 3) / 4 * 4;
}

/* The ROI width, less the larger smile shift at the first and last row when smile is corrected. */
static int FrameWidth(tstGBStream* stream) {
  int32_t* registers = stream->Control->Registers;
  int trim = 0;
  if (stream->PostProcessing.SmileCorrection) {
    int first = SmileShift(stream->Control->Info.SC, registers[ROITop]);
    int last = SmileShift(stream->Control->Info.SC, registers[ROITop] + registers[ROIHeight] - 1);
    trim = first > last ? first : last;
  }
  return registers[ROIWidth] - trim;
}

/* Waits ms milliseconds, or no limit when ms is negative; false once the stream is aborted. */
static bool Wait(tstGBStream* stream, double ms) {
  struct timespec until;
  clock_gettime(CLOCK_REALTIME, &until);
  long long ns = until.tv_nsec + (long long)(ms * 1e6);
  until.tv_sec += ns / 1000000000;
  until.tv_nsec = ns % 1000000000;
  while (!stream->Aborting) {
    if (ms < 0 ? pthread_cond_wait(&Wake, &Lock) : pthread_cond_timedwait(&Wake, &Lock, &until)) {
      return !stream->Aborting;
    }
  }
  return false;
}

static void* StreamImages(void* arg) {
  tstGBStream* stream = arg;
  tstGBControl* control = stream->Control;
  uint16_t* pixels = NULL;
  pthread_mutex_lock(&Lock);
  uint32_t limit = stream->Count ? stream->Count : control->Frames;
  for (uint32_t n = 1;; n++) {
    if (limit && n > limit) {
      Wait(stream, -1);
      break;
    }
    double frameTime = control->Exposure + DEAD_TIME_MS;
    if (!Wait(stream, stream->Delay > frameTime ? stream->Delay : frameTime)) {
      break;
    }
    int width = FrameWidth(stream), height = control->Registers[ROIHeight];
    bool dark = control->Registers[Shutter] == 3;
    pixels = realloc(pixels, sizeof *pixels * width * height);
    /* A scene that changes across the frame and from frame to frame, scaled with the exposure. */
    for (int y = 0; y < height; y++) {
      for (int x = 0; x < width; x++) {
        double level = (1000 + (x + 3 * y + 16 * n) % 800 * 10) * control->Exposure / 10;
        pixels[y * width + x] = dark ? DARK_LEVEL : level > 16383 ? 16383 : (uint16_t)level;
      }
    }
    tstGBImageInfo info = {0};
    info.ImageNr = n;
    info.Left = control->Registers[ROILeft];
    info.Top = control->Registers[ROITop];
    info.Width = width;
    info.Height = height;
    info.Bits = 14;
    info.PixelCount = width * height;
    info.Error = GBErr_OK;
    info.PostProcessing = stream->PostProcessing;
    info.ImageData16 = pixels;
    info.IsValidImageData16 = true;
    info.Exposure = control->Exposure;
    pthread_mutex_unlock(&Lock);
    stream->ImgCB(&info);
    pthread_mutex_lock(&Lock);
  }
  pthread_mutex_unlock(&Lock);
  free(pixels);
  return NULL;
}

void* GBAutoConnectControlF(int32_t* Port, const char* FSPath, const char* MPPath) {
  if (MPPath) {
    FILE* file = fopen(MPPath, "rb");
    if (!file) {
      return NULL;
    }
    fclose(file);
  }
  if (*Port == -1) {
    *Port = 1; /* autodetected: the one camera there is */
  }
  tstGBControl* control = calloc(1, sizeof *control);
  int32_t* registers = control->Registers;
  const char* roi = getenv("GBFPA_ROI");
  sscanf(roi ? roi : "0 0 640 256", "%d %d %d %d", &registers[ROILeft], &registers[ROITop],
         &registers[ROIWidth], &registers[ROIHeight]);
  ReadCoefficients("GBFPA_WL", "950 1.13 1e-4 -1e-8", control->Info.WL);
  ReadCoefficients("GBFPA_SC", "10.5 0.002 0 0", control->Info.SC);
  const char* temperature = getenv("GBFPA_TEMP");
  control->Temperature = temperature ? strtof(temperature, NULL) : 20;
  const char* frames = getenv("GBFPA_FRAMES");
  control->Frames = frames ? strtoul(frames, NULL, 10) : 0;
  control->Exposure = 10;
  pthread_mutex_lock(&Lock);
  control->Magic = CONTROL_MAGIC;
  pthread_mutex_unlock(&Lock);
  return control;
}

teGBError GBDisconnectControl(void* CHnd) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  if (control) {
    control->Magic = 0;
  }
  pthread_mutex_unlock(&Lock);
  return control ? GBErr_OK : GBErr_DevHandleNA;
}

teGBError GBGetInfo(void* CHnd, tstGBInfo* Info) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  if (control) {
    *Info = control->Info;
  }
  pthread_mutex_unlock(&Lock);
  return control ? GBErr_OK : GBErr_DevHandleNA;
}

teGBError GBGetRegister(void* CHnd, teGBReg Reg, int32_t* Val) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  teGBError error = !control ? GBErr_DevHandleNA : Reg < 0 || Reg >= End ? GBErr_RegNA : GBErr_OK;
  if (error == GBErr_OK) {
    *Val = control->Registers[Reg];
  }
  pthread_mutex_unlock(&Lock);
  return error;
}

/* Shutter: 2 opens it, 3 closes it, 4 releases the forced state, which leaves it open. */
teGBError GBSetRegister(void* CHnd, teGBReg Reg, int32_t Val) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  teGBError error = !control ? GBErr_DevHandleNA : Reg < 0 || Reg >= End ? GBErr_RegNA : GBErr_OK;
  if (error == GBErr_OK) {
    control->Registers[Reg] = Val;
  }
  pthread_mutex_unlock(&Lock);
  return error;
}

teGBError GBGetExposure(void* CHnd, double* Exposure) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  if (control) {
    *Exposure = control->Exposure;
  }
  pthread_mutex_unlock(&Lock);
  return control ? GBErr_OK : GBErr_DevHandleNA;
}

/* The camera takes 0.01 to 1000 ms. */
teGBError GBSetExposure(void* CHnd, double* Exposure) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  teGBError error = !control ? GBErr_DevHandleNA
                    : *Exposure < 0.01 || *Exposure > 1000 ? GBErr_ValInvalid : GBErr_OK;
  if (error == GBErr_OK) {
    control->Exposure = *Exposure;
  }
  pthread_mutex_unlock(&Lock);
  return error;
}

teGBError GBGetDeadTime(void* CHnd, double* DeadTime) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  if (control) {
    *DeadTime = DEAD_TIME_MS;
  }
  pthread_mutex_unlock(&Lock);
  return control ? GBErr_OK : GBErr_DevHandleNA;
}

teGBError GBGetStatus(void* CHnd, tstGBStatus* Status) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  if (control) {
    Status->Temp_Sens.Value = control->Temperature;
    Status->Temp_Sens.Valid = 1;
  }
  pthread_mutex_unlock(&Lock);
  return control ? GBErr_OK : GBErr_DevHandleNA;
}

void* GBInitializeStreamingE(void* CHnd, int32_t StreamConMode, void* NetworkAdapter) {
  pthread_mutex_lock(&Lock);
  tstGBControl* control = Control(CHnd);
  tstGBStream* stream = control ? calloc(1, sizeof *stream) : NULL;
  if (stream) {
    stream->Magic = STREAM_MAGIC;
    stream->Control = control;
  }
  pthread_mutex_unlock(&Lock);
  return stream;
}

teGBError GBSetPostProcessing(void* SHnd, void* CHnd, tstGBPostProcessing PostProcessing) {
  pthread_mutex_lock(&Lock);
  tstGBStream* stream = Stream(SHnd);
  bool valid = stream && Control(CHnd) == stream->Control;
  if (valid) {
    stream->PostProcessing = PostProcessing;
  }
  pthread_mutex_unlock(&Lock);
  return valid ? GBErr_OK : GBErr_DevHandleNA;
}

/* Streams from a thread of its own, one image each max(Delay, exposure + dead time) ms; a Count
 * of 0 streams until GBAbortGetImages, else (or after GBFPA_FRAMES) the camera goes quiet. */
teGBError GBGetImages(void* SHnd, uint32_t Count, uint32_t Delay, uint32_t Averaging, delImgCB ImgCB) {
  pthread_mutex_lock(&Lock);
  tstGBStream* stream = Stream(SHnd);
  teGBError error = !stream ? GBErr_DevHandleNA : stream->Streaming ? GBErr_FunBusy : GBErr_OK;
  if (error == GBErr_OK) {
    stream->Streaming = true;
    stream->Aborting = false;
    stream->Count = Count;
    stream->Delay = Delay;
    stream->ImgCB = ImgCB;
    pthread_create(&stream->Thread, NULL, StreamImages, stream);
  }
  pthread_mutex_unlock(&Lock);
  return error;
}

teGBError GBAbortGetImages(void* SHnd) {
  pthread_mutex_lock(&Lock);
  tstGBStream* stream = Stream(SHnd);
  bool streaming = stream && stream->Streaming;
  if (streaming) {
    stream->Aborting = true;
    pthread_cond_broadcast(&Wake);
  }
  pthread_mutex_unlock(&Lock);
  if (streaming) {
    pthread_join(stream->Thread, NULL);
    pthread_mutex_lock(&Lock);
    stream->Streaming = false;
    pthread_mutex_unlock(&Lock);
  }
  return stream ? GBErr_OK : GBErr_DevHandleNA;
}

teGBError GBCleanup(void* SHnd) {
  teGBError error = GBAbortGetImages(SHnd);
  pthread_mutex_lock(&Lock);
  if (error == GBErr_OK) {
    ((tstGBStream*)SHnd)->Magic = 0;
  }
  pthread_mutex_unlock(&Lock);
  return error;
}
