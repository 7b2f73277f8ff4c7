/*
 * Stand-in for the native plate-recognition engine TalvoTor_native.dll that
 * ZALVINIA.LprEngine/NativeBackground.cs loads from native/x64 and binds export by export.
 * Written from its callers (NativeBackground.cs, TalvoTor_managed.cs, ProcessorImpl.cs and
 * 003's RecognZalviniaLpr.cs); the reading of the text is handed to Tesseract's C API.
 *
 * Conventions the callers rely on: int results above 0 mean success, a non-zero handle means
 * success; every handle (engine, processor, candidate list, candidate, error) is reference-counted
 * and freed by SIMPLELPR_ReferenceCounted_release; strings are UTF-16 owned by their object; on
 * failure the error is kept on the engine and handed out by SIMPLELPR_lastError_get.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <leptonica/allheaders.h>
#include <tesseract/capi.h>

#define EXPORT __attribute__((visibility("default")))

/* Struct layouts of NativeBackground.cs (Sequential, Pack = 8; the glyph is a 1-byte ANSI char). */
typedef struct { int32_t left, top, width, height; } TALVOTOR_Rect;
typedef struct { float fConfidence; TALVOTOR_Rect boundingBox; char glyph; } TALVOTOR_Element;
typedef struct { uint32_t A, B, C, D; } TALVOTOR_VersionNumber;

/* The countries at the indices the project names (002 LprSettings.cs); the indices between have
   placeholder names (Country-N). Every country starts enabled. */
static const char *const s_countries[] = { [5] = "Czech-Republic", [25] = "Slovakia" };
#define NUM_COUNTRIES (sizeof(s_countries) / sizeof(s_countries[0]))

enum { ERR_ARGUMENT = 1, ERR_IMAGE = 2, ERR_OCR = 3, ERR_FILE = 4 };

typedef struct Object
{
    int refs;
    void (*destroy)(struct Object *);
} Object;

typedef struct { Object obj; uint32_t code; char16_t *description; } ErrorInfo;

typedef struct
{
    Object obj;
    pthread_mutex_t lock;
    float weights[NUM_COUNTRIES];
    float realized[NUM_COUNTRIES];
    char16_t *codes[NUM_COUNTRIES];
    unsigned char *productKey;
    uint32_t productKeySize;
    ErrorInfo *lastError;
} Engine;

typedef struct { Object obj; Engine *engine; TessBaseAPI *api; pthread_mutex_t lock; } Processor;

typedef struct
{
    Object obj;
    char16_t *text;
    char16_t *country;
    float confidence;
    int brightBackground;
    uint32_t numElements;
    TALVOTOR_Element *elements;
} Candidate;

typedef struct { Object obj; uint32_t count; Candidate **items; } Candidates;

static void *newObject(size_t size, void (*destroy)(Object *))
{
    Object *o = calloc(1, size);
    o->refs = 1;
    o->destroy = destroy;
    return o;
}

static void addRef(void *h)
{
    __atomic_add_fetch(&((Object *)h)->refs, 1, __ATOMIC_SEQ_CST);
}

static void release(void *h)
{
    Object *o = h;
    if (o && __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST) == 0)
    {
        o->destroy(o);
        free(o);
    }
}

static char16_t *u16dup(const char *ascii)
{
    size_t n = strlen(ascii);
    char16_t *s = malloc((n + 1) * sizeof(char16_t));
    for (size_t i = 0; i <= n; i++)
        s[i] = (unsigned char)ascii[i];
    return s;
}

static size_t u16len(const char16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

/* UTF-16 (surrogate pairs included) to a UTF-8 string the caller frees. */
static char *u16ToUtf8(const char16_t *s)
{
    char *out = malloc(u16len(s) * 3 + 1), *p = out;
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
            *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
        else
            *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return out;
}

static void destroyError(Object *o)
{
    free(((ErrorInfo *)o)->description);
}

/* Records a failure on the engine; the caller then returns 0 or a zero handle. */
static void fail(Engine *e, uint32_t code, const char *description)
{
    ErrorInfo *err = newObject(sizeof(ErrorInfo), destroyError);
    err->code = code;
    err->description = u16dup(description);
    pthread_mutex_lock(&e->lock);
    ErrorInfo *old = e->lastError;
    e->lastError = err;
    pthread_mutex_unlock(&e->lock);
    release(old);
}

static int countryIndex(Engine *e, const char16_t *code)
{
    for (uint32_t i = 0; code && i < NUM_COUNTRIES; i++)
        if (u16len(code) == u16len(e->codes[i]) && !memcmp(code, e->codes[i], u16len(code) * sizeof(char16_t)))
            return i;
    return -1;
}

static void destroyEngine(Object *o)
{
    Engine *e = (Engine *)o;
    for (uint32_t i = 0; i < NUM_COUNTRIES; i++)
        free(e->codes[i]);
    free(e->productKey);
    release(e->lastError);
    pthread_mutex_destroy(&e->lock);
}

static void destroyProcessor(Object *o)
{
    Processor *p = (Processor *)o;
    TessBaseAPIDelete(p->api);
    pthread_mutex_destroy(&p->lock);
    release(p->engine);
}

static void destroyCandidate(Object *o)
{
    Candidate *c = (Candidate *)o;
    free(c->text);
    free(c->country);
    free(c->elements);
}

static void destroyCandidates(Object *o)
{
    Candidates *cs = (Candidates *)o;
    for (uint32_t i = 0; i < cs->count; i++)
        release(cs->items[i]);
    free(cs->items);
}

/* ---- reference counting and errors ---- */

EXPORT void SIMPLELPR_ReferenceCounted_addRef(void *hObj)
{
    addRef(hObj);
}

EXPORT void SIMPLELPR_ReferenceCounted_release(void *hObj)
{
    release(hObj);
}

EXPORT uint32_t SIMPLELPR_ErrorInfo_errorCode_get(ErrorInfo *hErrInfo)
{
    return hErrInfo->code;
}

EXPORT const char16_t *SIMPLELPR_ErrorInfo_description_get(ErrorInfo *hErrInfo)
{
    return hErrInfo->description;
}

EXPORT ErrorInfo *SIMPLELPR_lastError_get(Engine *hEngine, uint32_t bClear)
{
    pthread_mutex_lock(&hEngine->lock);
    ErrorInfo *err = hEngine->lastError;
    if (err)
        addRef(err);
    if (bClear && err)
    {
        hEngine->lastError = NULL;
        release(err);
    }
    pthread_mutex_unlock(&hEngine->lock);
    return err;
}

/* ---- candidates ---- */

EXPORT const char16_t *SIMPLELPR_Candidate_text_get(Candidate *hCandidate)
{
    return hCandidate->text;
}

EXPORT const char16_t *SIMPLELPR_Candidate_country_get(Candidate *hCandidate)
{
    return hCandidate->country;
}

EXPORT float SIMPLELPR_Candidate_confidence_get(Candidate *hCandidate)
{
    return hCandidate->confidence;
}

EXPORT int SIMPLELPR_Candidate_brightBackground_get(Candidate *hCandidate)
{
    return hCandidate->brightBackground;
}

EXPORT uint32_t SIMPLELPR_Candidate_numElements_get(Candidate *hCandidate)
{
    return hCandidate->numElements;
}

EXPORT int SIMPLELPR_Candidate_element_get(Candidate *hCandidate, uint32_t id, TALVOTOR_Element *pElem)
{
    if (id >= hCandidate->numElements)
        return 0;
    *pElem = hCandidate->elements[id];
    return 1;
}

EXPORT uint32_t SIMPLELPR_Candidates_numCandidates_get(Candidates *hCandidates)
{
    return hCandidates->count;
}

/* The caller gets its own reference and releases it. */
EXPORT Candidate *SIMPLELPR_Candidates_candidate_get(Candidates *hCandidates, uint32_t id)
{
    if (id >= hCandidates->count)
        return NULL;
    addRef(hCandidates->items[id]);
    return hCandidates->items[id];
}

/* ---- processor ---- */

/* The country a plate is read for: the one with the highest realised weight; -1 when none is enabled. */
static int chosenCountry(Engine *e)
{
    int best = -1;
    pthread_mutex_lock(&e->lock);
    for (uint32_t i = 0; i < NUM_COUNTRIES; i++)
        if (e->realized[i] > 0 && (best < 0 || e->realized[i] > e->realized[best]))
            best = i;
    pthread_mutex_unlock(&e->lock);
    return best;
}

static void addCandidate(Candidates *cs, Candidate *c)
{
    cs->items = realloc(cs->items, (cs->count + 1) * sizeof(Candidate *));
    cs->items[cs->count++] = c;
}

/* One candidate per text line Tesseract finds in the 8-bit image; lines taller than maxCharHeight are skipped. */
static Candidates *recognizeLocked(Processor *p, const unsigned char *gray, uint32_t stride, uint32_t width, uint32_t height, uint32_t maxCharHeight)
{
    if (!gray || width == 0 || height == 0 || stride < width)
    {
        fail(p->engine, ERR_ARGUMENT, "Invalid image buffer");
        return NULL;
    }
    TessBaseAPISetImage(p->api, gray, width, height, 1, stride);
    if (TessBaseAPIRecognize(p->api, NULL) != 0)
    {
        fail(p->engine, ERR_OCR, "Text recognition failed");
        return NULL;
    }
    Candidates *cs = newObject(sizeof(Candidates), destroyCandidates);
    int country = chosenCountry(p->engine);
    TessResultIterator *ri = TessBaseAPIGetIterator(p->api);
    if (!ri || country < 0)
    {
        TessResultIteratorDelete(ri);
        return cs;
    }
    TessPageIterator *pi = TessResultIteratorGetPageIterator(ri);
    Candidate *c = NULL;
    uint32_t tallest = 0;
    unsigned long sum = 0, area = 0;
    do
    {
        char *symbol = TessResultIteratorGetUTF8Text(ri, RIL_SYMBOL);
        int l, t, r, b;
        if (!symbol || !TessPageIteratorBoundingBox(pi, RIL_SYMBOL, &l, &t, &r, &b))
        {
            TessDeleteText(symbol);
            continue;
        }
        if (!c || TessPageIteratorIsAtBeginningOf(pi, RIL_TEXTLINE))
        {
            if (c && c->numElements && tallest <= maxCharHeight)
                addCandidate(cs, c);
            else
                release(c);
            c = newObject(sizeof(Candidate), destroyCandidate);
            c->text = calloc(1, sizeof(char16_t));
            size_t size = (u16len(p->engine->codes[country]) + 1) * sizeof(char16_t);
            c->country = memcpy(malloc(size), p->engine->codes[country], size);
            c->confidence = TessResultIteratorConfidence(ri, RIL_TEXTLINE) / 100.0f;
            tallest = 0;
            sum = area = 0;
        }
        TALVOTOR_Element el = { TessResultIteratorConfidence(ri, RIL_SYMBOL) / 100.0f, { l, t, r - l, b - t }, symbol[0] };
        TessDeleteText(symbol);
        c->elements = realloc(c->elements, (c->numElements + 1) * sizeof(TALVOTOR_Element));
        c->elements[c->numElements++] = el;
        c->text = realloc(c->text, (c->numElements + 1) * sizeof(char16_t));
        c->text[c->numElements - 1] = (unsigned char)el.glyph;
        c->text[c->numElements] = 0;
        if ((uint32_t)(b - t) > tallest)
            tallest = b - t;
        /* The background counts as bright when the rows just above and below the characters are light on average. */
        int above = t > 2 ? t - 2 : 0, below = b + 1 < (int)height ? b + 1 : (int)height - 1;
        for (int x = l; x < r; x++, area += 2)
            sum += gray[(size_t)above * stride + x] + gray[(size_t)below * stride + x];
        c->brightBackground = area && sum / area > 127;
    } while (TessResultIteratorNext(ri, RIL_SYMBOL));
    if (c && c->numElements && tallest <= maxCharHeight)
        addCandidate(cs, c);
    else
        release(c);
    TessResultIteratorDelete(ri);
    return cs;
}

/* A processor's Tesseract instance reads one image at a time, whichever thread asks. */
static Candidates *recognize(Processor *p, const unsigned char *gray, uint32_t stride, uint32_t width, uint32_t height, uint32_t maxCharHeight)
{
    pthread_mutex_lock(&p->lock);
    Candidates *cs = recognizeLocked(p, gray, stride, width, height, maxCharHeight);
    pthread_mutex_unlock(&p->lock);
    return cs;
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeBuffer(Processor *hProcessor, const unsigned char *pcvImgData, uint32_t widthStep, uint32_t width, uint32_t height, uint32_t maxCharHeight)
{
    return recognize(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight);
}

/* 24-bit pixels are turned into grey levels with the weights given for bytes 0, 1 and 2. */
EXPORT Candidates *SIMPLELPR_Processor_analyzeBuffer_C3(Processor *hProcessor, const unsigned char *pcvImgData, uint32_t widthStep, uint32_t width, uint32_t height, uint32_t maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
{
    if (!pcvImgData || widthStep < width * 3)
    {
        fail(hProcessor->engine, ERR_ARGUMENT, "Invalid image buffer");
        return NULL;
    }
    unsigned char *gray = malloc((size_t)width * height + 1);
    for (uint32_t y = 0; y < height; y++)
        for (uint32_t x = 0; x < width; x++)
        {
            const unsigned char *px = pcvImgData + (size_t)y * widthStep + x * 3;
            float v = fWeight0 * px[0] + fWeight1 * px[1] + fWeight2 * px[2];
            gray[(size_t)y * width + x] = v < 0 ? 0 : v > 255 ? 255 : (unsigned char)(v + 0.5f);
        }
    Candidates *cs = recognize(hProcessor, gray, width, width, height, maxCharHeight);
    free(gray);
    return cs;
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeFile(Processor *hProcessor, const char16_t *pcwsImgPath, uint32_t maxCharHeight)
{
    char *path = u16ToUtf8(pcwsImgPath);
    PIX *pix = pixRead(path);
    free(path);
    PIX *pix8 = pix ? pixConvertTo8(pix, 0) : NULL;
    pixDestroy(&pix);
    if (!pix8)
    {
        fail(hProcessor->engine, ERR_IMAGE, "Unable to read the image file");
        return NULL;
    }
    uint32_t width = pixGetWidth(pix8), height = pixGetHeight(pix8);
    unsigned char *gray = malloc((size_t)width * height + 1);
    for (uint32_t y = 0; y < height; y++)
        for (uint32_t x = 0; x < width; x++)
        {
            l_uint32 v;
            pixGetPixel(pix8, x, y, &v);
            gray[(size_t)y * width + x] = v;
        }
    pixDestroy(&pix8);
    Candidates *cs = recognize(hProcessor, gray, width, width, height, maxCharHeight);
    free(gray);
    return cs;
}

/* ---- engine ---- */

EXPORT uint32_t SIMPLELPR_numSupportedCountries_get(Engine *hEngine)
{
    return NUM_COUNTRIES;
}

EXPORT int SIMPLELPR_countryCode_get(Engine *hEngine, uint32_t id, const char16_t **ppcwsCode)
{
    if (id >= NUM_COUNTRIES)
    {
        fail(hEngine, ERR_ARGUMENT, "Country index out of range");
        return 0;
    }
    *ppcwsCode = hEngine->codes[id];
    return 1;
}

EXPORT int SIMPLELPR_countryFromIdWeight_get(Engine *hEngine, uint32_t id, float *pfWeight)
{
    if (id >= NUM_COUNTRIES)
    {
        fail(hEngine, ERR_ARGUMENT, "Country index out of range");
        return 0;
    }
    pthread_mutex_lock(&hEngine->lock);
    *pfWeight = hEngine->weights[id];
    pthread_mutex_unlock(&hEngine->lock);
    return 1;
}

EXPORT int SIMPLELPR_countryFromIdWeight_set(Engine *hEngine, uint32_t id, float fWeight)
{
    if (id >= NUM_COUNTRIES || fWeight < 0)
    {
        fail(hEngine, ERR_ARGUMENT, "Country index out of range or negative weight");
        return 0;
    }
    pthread_mutex_lock(&hEngine->lock);
    hEngine->weights[id] = fWeight;
    pthread_mutex_unlock(&hEngine->lock);
    return 1;
}

EXPORT int SIMPLELPR_countryFromStringWeight_get(Engine *hEngine, const char16_t *id, float *fWeight)
{
    int i = countryIndex(hEngine, id);
    if (i < 0)
    {
        fail(hEngine, ERR_ARGUMENT, "Unknown country");
        return 0;
    }
    return SIMPLELPR_countryFromIdWeight_get(hEngine, i, fWeight);
}

EXPORT int SIMPLELPR_countryFromStringWeight_set(Engine *hEngine, const char16_t *id, float fWeight)
{
    int i = countryIndex(hEngine, id);
    if (i < 0)
    {
        fail(hEngine, ERR_ARGUMENT, "Unknown country");
        return 0;
    }
    return SIMPLELPR_countryFromIdWeight_set(hEngine, i, fWeight);
}

/* The weights set so far take effect for the following reads. */
EXPORT int SIMPLELPR_realizeCountryWeights(Engine *hEngine)
{
    pthread_mutex_lock(&hEngine->lock);
    memcpy(hEngine->realized, hEngine->weights, sizeof(hEngine->weights));
    pthread_mutex_unlock(&hEngine->lock);
    return 1;
}

/* Each processor has its own Tesseract instance (English data, capitals and digits only) and holds the engine. */
EXPORT Processor *SIMPLELPR_createProcessor(Engine *hEngine)
{
    TessBaseAPI *api = TessBaseAPICreate();
    if (TessBaseAPIInit3(api, NULL, "eng") != 0)
    {
        TessBaseAPIDelete(api);
        fail(hEngine, ERR_OCR, "Unable to start text recognition (tesseract-ocr-eng missing?)");
        return NULL;
    }
    TessBaseAPISetVariable(api, "tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");
    TessBaseAPISetVariable(api, "user_defined_dpi", "70");
    TessBaseAPISetVariable(api, "debug_file", "/dev/null");
    TessBaseAPISetPageSegMode(api, PSM_AUTO);
    Processor *p = newObject(sizeof(Processor), destroyProcessor);
    p->api = api;
    pthread_mutex_init(&p->lock, NULL);
    p->engine = hEngine;
    addRef(hEngine);
    return p;
}

/* The product key is kept as given; nothing here judges it. */
EXPORT int SIMPLELPR_productKeyFromBuffer_set(Engine *hEngine, const void *key, uint32_t keySize)
{
    if (!key && keySize)
    {
        fail(hEngine, ERR_ARGUMENT, "Invalid product key buffer");
        return 0;
    }
    unsigned char *copy = malloc(keySize + 1);
    memcpy(copy, key, keySize);
    pthread_mutex_lock(&hEngine->lock);
    free(hEngine->productKey);
    hEngine->productKey = copy;
    hEngine->productKeySize = keySize;
    pthread_mutex_unlock(&hEngine->lock);
    return 1;
}

EXPORT int SIMPLELPR_productKeyFromFile_set(Engine *hEngine, const char16_t *productKeyPath)
{
    char *path = u16ToUtf8(productKeyPath);
    FILE *f = fopen(path, "rb");
    free(path);
    if (!f)
    {
        fail(hEngine, ERR_FILE, "Unable to read the product key file");
        return 0;
    }
    unsigned char *key = NULL;
    size_t size = 0, n;
    unsigned char buf[4096];
    while ((n = fread(buf, 1, sizeof(buf), f)) > 0)
    {
        key = realloc(key, size + n);
        memcpy(key + size, buf, n);
        size += n;
    }
    fclose(f);
    int ret = SIMPLELPR_productKeyFromBuffer_set(hEngine, key ? key : buf, size);
    free(key);
    return ret;
}

/* The version of the Tesseract that does the reading. */
EXPORT int SIMPLELPR_versionNumber_get(Engine *hEngine, TALVOTOR_VersionNumber *pVersion)
{
    memset(pVersion, 0, sizeof(*pVersion));
    sscanf(TessVersion(), "%u.%u.%u", &pVersion->A, &pVersion->B, &pVersion->C);
    return 1;
}

EXPORT Engine *SIMPLELPR_Setup(void)
{
    Engine *e = newObject(sizeof(Engine), destroyEngine);
    pthread_mutex_init(&e->lock, NULL);
    for (uint32_t i = 0; i < NUM_COUNTRIES; i++)
    {
        char name[16];
        snprintf(name, sizeof(name), "Country-%u", i);
        e->codes[i] = u16dup(s_countries[i] ? s_countries[i] : name);
        e->weights[i] = e->realized[i] = 1.0f;
    }
    return e;
}
