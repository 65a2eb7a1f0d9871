/* Stand-in for the token maker's PKCS#11 library (SoftHSM2 does the standard work).
   Forwarding to SoftHSM2, the C_* calls the token answers differently, and the vendor
   state (profile, try counts, history, CryptoPro containers) kept in files. */
#include "solrodor.h"
#include <dirent.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define SOFTHSM_PATH "/usr/lib/softhsm/libsofthsm2.so"
#define PLEN 4096
#define PROFILE_LEN 17
#define EPOCH_2016 1451606400L /* 2016-01-01T00:00:00Z */
#define SRC_CSP 0x80

enum { EV_TOKEN_INIT = 1, EV_USER_LOGIN, EV_SO_LOGIN, EV_USER_PIN_CHANGE, EV_SO_PIN_CHANGE,
       EV_USER_PIN_UNLOCK, EV_ENROLL, EV_CSP_FORMAT };

/* ---- SoftHSM2's function list ---- */

static CK_FUNCTION_LIST soft_list;
static CK_FUNCTION_LIST_PTR soft_ptr;
static pthread_once_t soft_once = PTHREAD_ONCE_INIT;
static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;

static void soft_load(void)
{
    void *h = dlopen(SOFTHSM_PATH, RTLD_NOW);
    CK_C_GetFunctionList gfl;
    CK_FUNCTION_LIST_PTR fl;
    if (!h || !(*(void **)&gfl = dlsym(h, "C_GetFunctionList")) || gfl(&fl) != CKR_OK)
        return;
    soft_list = *fl;
    /* SoftHSM2's list may be bound to our overrides (symbol interposition);
       dlsym on its own handle finds its own functions. */
#define OWN(n) do { void *p = dlsym(h, #n); if (p) *(void **)&soft_list.n = p; } while (0)
    OWN(C_CreateObject); OWN(C_GenerateKeyPair); OWN(C_InitToken);
    OWN(C_Login); OWN(C_SetPIN); OWN(C_InitPIN); OWN(C_Finalize);
    OWN(C_OpenSession); OWN(C_CloseSession); OWN(C_CloseAllSessions);
    OWN(C_GetAttributeValue); OWN(C_SetAttributeValue); OWN(C_DestroyObject); OWN(C_FindObjects);
#undef OWN
    soft_ptr = &soft_list;
}

CK_FUNCTION_LIST_PTR solrodor_soft(void)
{
    pthread_once(&soft_once, soft_load);
    return soft_ptr;
}

#define SOFT(f) CK_FUNCTION_LIST_PTR f = solrodor_soft(); if (!f) return CKR_GENERAL_ERROR

/* ---- state files ---- */

static void mkdirs(char *path)
{
    for (char *s = path + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(path, 0777); *s = '/'; }
    mkdir(path, 0777);
}

/* Token folder: <SOLRODOR_STATE_DIR>/<serial>, created if missing. */
static CK_RV slot_dir(CK_SLOT_ID slot, char *out)
{
    SOFT(f);
    CK_TOKEN_INFO ti;
    CK_RV rv = f->C_GetTokenInfo(slot, &ti);
    if (rv != CKR_OK) return rv;
    char serial[17];
    int n = 16;
    memcpy(serial, ti.serialNumber, 16);
    while (n > 0 && (serial[n - 1] == ' ' || serial[n - 1] == 0)) n--;
    if (n == 0) return CKR_TOKEN_NOT_RECOGNIZED;
    serial[n] = 0;
    for (int i = 0; i < n; i++)
        if (!((serial[i] >= '0' && serial[i] <= '9') || (serial[i] >= 'A' && serial[i] <= 'Z') ||
              (serial[i] >= 'a' && serial[i] <= 'z') || serial[i] == '-')) serial[i] = '_';
    const char *root = getenv("SOLRODOR_STATE_DIR");
    snprintf(out, PLEN, "%s/%s", root && *root ? root : "./solrodor-state", serial);
    mkdirs(out);
    return CKR_OK;
}

static CK_RV session_dir(CK_SESSION_HANDLE h, char *out)
{
    SOFT(f);
    CK_SESSION_INFO si;
    CK_RV rv = f->C_GetSessionInfo(h, &si);
    return rv != CKR_OK ? rv : slot_dir(si.slotID, out);
}

/* Reads dir/name into a malloc'd buffer; returns the length or -1. */
static long read_file(const char *dir, const char *name, unsigned char **buf)
{
    char p[PLEN];
    snprintf(p, sizeof p, "%s/%s", dir, name);
    FILE *fp = fopen(p, "rb");
    if (!fp) return -1;
    long n = -1;
    if (fseek(fp, 0, SEEK_END) == 0 && (n = ftell(fp)) >= 0 && fseek(fp, 0, SEEK_SET) == 0 &&
        (*buf = malloc(n + 1)) != NULL) {
        if (fread(*buf, 1, n, fp) != (size_t)n) { free(*buf); n = -1; }
    } else n = -1;
    fclose(fp);
    return n;
}

static void write_file(const char *dir, const char *name, const void *data, size_t n, const char *mode)
{
    char p[PLEN];
    snprintf(p, sizeof p, "%s/%s", dir, name);
    FILE *fp = fopen(p, mode);
    if (fp) { fwrite(data, 1, n, fp); fclose(fp); }
}

static void clear_dir(const char *path)
{
    DIR *d = opendir(path);
    struct dirent *e;
    char p[PLEN];
    if (!d) return;
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(p, sizeof p, "%s/%s", path, e->d_name);
        unlink(p);
    }
    closedir(d);
}

static void default_profile(unsigned char p[PROFILE_LEN])
{
    memset(p, 0, PROFILE_LEN);
    p[0] = 1; /* version 1.0 */
}

static void get_profile(const char *dir, unsigned char p[PROFILE_LEN])
{
    unsigned char *b;
    long n = read_file(dir, "profile", &b);
    if (n == PROFILE_LEN) memcpy(p, b, PROFILE_LEN); else default_profile(p);
    if (n >= 0) free(b);
}

/* Try counts: so max, so remaining, user max, user remaining (0 max = unlimited). */
static void get_tries(const char *dir, unsigned char t[4])
{
    unsigned char *b;
    long n = read_file(dir, "tries", &b);
    memset(t, 0, 4);
    if (n >= 0) { memcpy(t, b, n < 4 ? n : 4); free(b); }
}

static void record(const char *dir, unsigned char evt)
{
    long s = (long)time(NULL) - EPOCH_2016;
    if (s < 0) s = 0;
    unsigned char r[6] = { s >> 24, s >> 16, s >> 8, s, evt, 0 };
    pthread_mutex_lock(&state_lock);
    write_file(dir, "history", r, 6, "ab");
    pthread_mutex_unlock(&state_lock);
}

static void reset_state(const char *dir, const unsigned char prof[PROFILE_LEN], unsigned char so, unsigned char user)
{
    char p[PLEN];
    unsigned char t[4] = { so, so, user, user };
    pthread_mutex_lock(&state_lock);
    snprintf(p, sizeof p, "%s/history", dir);
    unlink(p);
    snprintf(p, sizeof p, "%s/cryptopro", dir);
    mkdir(p, 0777);
    clear_dir(p);
    write_file(dir, "profile", prof, PROFILE_LEN, "wb");
    write_file(dir, "tries", t, 4, "wb");
    pthread_mutex_unlock(&state_lock);
}

/* C_Login with the token's try counts; with check != 0 the PIN is only checked (C_SetPIN to itself, on a
   read-write session), and the login state stays as it is. */
static CK_RV counted_login(CK_SESSION_HANDLE h, CK_USER_TYPE ut, CK_UTF8CHAR_PTR pin, CK_ULONG len, const char *dir,
                           int check)
{
    SOFT(f);
    if (ut != CKU_SO && ut != CKU_USER) return f->C_Login(h, ut, pin, len);
    int i = ut == CKU_SO ? 0 : 2;
    unsigned char t[4];
    CK_RV rv;
    pthread_mutex_lock(&state_lock);
    get_tries(dir, t);
    if (t[i] && !t[i + 1]) {
        rv = CKR_PIN_LOCKED;
    } else {
        rv = check ? f->C_SetPIN(h, pin, len, pin, len) : f->C_Login(h, ut, pin, len);
        if (t[i] && (rv == CKR_PIN_INCORRECT || (rv == CKR_OK && t[i + 1] != t[i]))) {
            t[i + 1] = rv == CKR_OK ? t[i] : t[i + 1] - 1;
            write_file(dir, "tries", t, 4, "wb");
        }
    }
    pthread_mutex_unlock(&state_lock);
    return rv;
}

/* ---- sessions and object handles as the token keeps them ---- */

/* SoftHSM2 forgets a slot's object handles (and logs out) when the slot's last session closes; the
   token keeps the handles. So the stand-in keeps a session of its own open per slot (the keeper,
   read-write: SoftHSM2 refuses an SO login while a read-only session exists) and counts the
   caller's sessions: when the caller's last one closes, the keeper logs out. */
#define MAX_SLOTS 32
typedef struct { CK_SLOT_ID slot; CK_SESSION_HANDLE keeper; CK_ULONG open; } slot_sessions;
static slot_sessions slots[MAX_SLOTS];
static int nslots;
/* Objects made anew for a new value or label: the caller's old handle -> the current one. */
static struct { CK_OBJECT_HANDLE from, to; } *alias;
static size_t nalias, calias;
static pthread_mutex_t sess_lock = PTHREAD_MUTEX_INITIALIZER;

/* The slot's entry, made when add != 0 (NULL when the table is full); call with sess_lock held. */
static slot_sessions *find_slot(CK_SLOT_ID slot, int add)
{
    for (int i = 0; i < nslots; i++)
        if (slots[i].slot == slot) return &slots[i];
    if (!add || nslots == MAX_SLOTS) return NULL;
    memset(&slots[nslots], 0, sizeof slots[0]);
    slots[nslots].slot = slot;
    return &slots[nslots++];
}

/* Closes the slot's keeper when the caller has no session there (C_InitToken wants none open). */
static void drop_keeper(CK_FUNCTION_LIST_PTR f, CK_SLOT_ID slot)
{
    slot_sessions *e;
    pthread_mutex_lock(&sess_lock);
    if ((e = find_slot(slot, 0)) != NULL && e->keeper && !e->open) {
        f->C_CloseSession(e->keeper);
        e->keeper = 0;
    }
    pthread_mutex_unlock(&sess_lock);
}

static CK_OBJECT_HANDLE current(CK_OBJECT_HANDLE o)
{
    pthread_mutex_lock(&sess_lock);
    for (size_t i = 0; i < nalias; i++)
        if (alias[i].from == o) { o = alias[i].to; break; }
    pthread_mutex_unlock(&sess_lock);
    return o;
}

static void add_alias(CK_OBJECT_HANDLE from, CK_OBJECT_HANDLE to)
{
    pthread_mutex_lock(&sess_lock);
    for (size_t i = 0; i < nalias; i++)
        if (alias[i].to == from) alias[i].to = to; /* chains resolve to the newest */
    if (nalias == calias) {
        void *t = realloc(alias, (calias * 2 + 16) * sizeof *alias);
        if (t) { alias = t; calias = calias * 2 + 16; }
    }
    if (nalias < calias) { alias[nalias].from = from; alias[nalias++].to = to; }
    pthread_mutex_unlock(&sess_lock);
}

/* ---- overridden C_* ---- */

CK_RV C_CreateObject(CK_SESSION_HANDLE h, CK_ATTRIBUTE_PTR tpl, CK_ULONG n, CK_OBJECT_HANDLE_PTR obj)
{
    SOFT(f);
    if (!tpl || !n) return f->C_CreateObject(h, tpl, n, obj);
    CK_ATTRIBUTE *t = malloc(n * sizeof *t);
    CK_ULONG k = 0;
    if (!t) return CKR_HOST_MEMORY;
    for (CK_ULONG i = 0; i < n; i++)
        if (tpl[i].type != CKA_VALUE_LEN) t[k++] = tpl[i];
    CK_RV rv = f->C_CreateObject(h, t, k, obj);
    free(t);
    return rv;
}

CK_RV C_GenerateKeyPair(CK_SESSION_HANDLE h, CK_MECHANISM_PTR m, CK_ATTRIBUTE_PTR pub, CK_ULONG npub,
                        CK_ATTRIBUTE_PTR priv, CK_ULONG npriv, CK_OBJECT_HANDLE_PTR hpub, CK_OBJECT_HANDLE_PTR hpriv)
{
    static CK_BYTE p256[] = { 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 };
    SOFT(f);
    int add = m && m->mechanism == CKM_EC_KEY_PAIR_GEN && (pub || !npub);
    for (CK_ULONG i = 0; add && i < npub; i++)
        if (pub[i].type == CKA_EC_PARAMS) add = 0;
    if (!add) return f->C_GenerateKeyPair(h, m, pub, npub, priv, npriv, hpub, hpriv);
    CK_ATTRIBUTE *t = malloc((npub + 1) * sizeof *t);
    if (!t) return CKR_HOST_MEMORY;
    if (npub) memcpy(t, pub, npub * sizeof *t);
    t[npub].type = CKA_EC_PARAMS;
    t[npub].pValue = p256;
    t[npub].ulValueLen = sizeof p256;
    CK_RV rv = f->C_GenerateKeyPair(h, m, t, npub + 1, priv, npriv, hpub, hpriv);
    free(t);
    return rv;
}

/* C_InitToken, then the vendor state reset (prof NULL: default) and, for the vendor
   calls (vendor != 0), the default user PIN 12345678. */
static CK_RV init_token(CK_SLOT_ID slot, CK_UTF8CHAR_PTR pin, CK_ULONG len, CK_UTF8CHAR_PTR label,
                        const unsigned char *prof, unsigned char so, unsigned char user, int vendor)
{
    SOFT(f);
    CK_UTF8CHAR blank[32];
    unsigned char p[PROFILE_LEN];
    char dir[PLEN];
    CK_SESSION_HANDLE h;
    if (!label) { memset(blank, ' ', 32); label = blank; }
    drop_keeper(f, slot);
    CK_RV rv = f->C_InitToken(slot, pin, len, label);
    if (rv != CKR_OK) return rv;
    if (prof) memcpy(p, prof, PROFILE_LEN); else default_profile(p);
    p[3] = so;
    p[4] = user;
    if ((rv = slot_dir(slot, dir)) != CKR_OK) return rv;
    reset_state(dir, p, so, user);
    record(dir, EV_TOKEN_INIT);
    if (!vendor) return CKR_OK;
    if ((rv = f->C_OpenSession(slot, CKF_SERIAL_SESSION | CKF_RW_SESSION, NULL, NULL, &h)) != CKR_OK)
        return rv;
    if ((rv = f->C_Login(h, CKU_SO, pin, len)) == CKR_OK) {
        rv = f->C_InitPIN(h, (CK_UTF8CHAR_PTR)"12345678", 8);
        f->C_Logout(h);
    }
    f->C_CloseSession(h);
    return rv;
}

CK_RV C_Finalize(CK_VOID_PTR reserved)
{
    SOFT(f);
    CK_RV rv = f->C_Finalize(reserved);
    if (rv == CKR_OK) { /* SoftHSM2 closed every session; its handles start anew */
        pthread_mutex_lock(&sess_lock);
        nslots = 0;
        nalias = 0;
        pthread_mutex_unlock(&sess_lock);
    }
    return rv;
}

CK_RV C_OpenSession(CK_SLOT_ID slot, CK_FLAGS flags, CK_VOID_PTR app, CK_NOTIFY notify, CK_SESSION_HANDLE_PTR ph)
{
    SOFT(f);
    slot_sessions *e;
    CK_RV rv = f->C_OpenSession(slot, flags, app, notify, ph);
    if (rv != CKR_OK) return rv;
    pthread_mutex_lock(&sess_lock);
    if ((e = find_slot(slot, 1)) != NULL) {
        e->open++;
        if (!e->keeper && f->C_OpenSession(slot, CKF_SERIAL_SESSION | CKF_RW_SESSION, NULL, NULL, &e->keeper) != CKR_OK)
            e->keeper = 0;
    }
    pthread_mutex_unlock(&sess_lock);
    return rv;
}

CK_RV C_CloseSession(CK_SESSION_HANDLE h)
{
    SOFT(f);
    CK_SESSION_INFO si;
    slot_sessions *e;
    int known = f->C_GetSessionInfo(h, &si) == CKR_OK;
    CK_RV rv = f->C_CloseSession(h);
    if (rv == CKR_OK && known) {
        pthread_mutex_lock(&sess_lock);
        if ((e = find_slot(si.slotID, 0)) != NULL && e->open && !--e->open && e->keeper)
            f->C_Logout(e->keeper); /* CKR_USER_NOT_LOGGED_IN is fine */
        pthread_mutex_unlock(&sess_lock);
    }
    return rv;
}

/* SoftHSM2 closes the keeper too here (and logs out); the slot's handles don't survive this one. */
CK_RV C_CloseAllSessions(CK_SLOT_ID slot)
{
    SOFT(f);
    slot_sessions *e;
    CK_RV rv = f->C_CloseAllSessions(slot);
    if (rv == CKR_OK) {
        pthread_mutex_lock(&sess_lock);
        if ((e = find_slot(slot, 0)) != NULL) e->open = e->keeper = 0;
        pthread_mutex_unlock(&sess_lock);
    }
    return rv;
}

CK_RV C_GetAttributeValue(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE o, CK_ATTRIBUTE_PTR tpl, CK_ULONG n)
{
    SOFT(f);
    return f->C_GetAttributeValue(h, current(o), tpl, n);
}

CK_RV C_DestroyObject(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE o)
{
    SOFT(f);
    return f->C_DestroyObject(h, current(o));
}

/* An object made anew is found under the handle that the caller had first, as the token keeps it. */
CK_RV C_FindObjects(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE_PTR objs, CK_ULONG max, CK_ULONG_PTR count)
{
    SOFT(f);
    CK_RV rv = f->C_FindObjects(h, objs, max, count);
    pthread_mutex_lock(&sess_lock);
    for (CK_ULONG i = 0; rv == CKR_OK && i < *count; i++)
        for (size_t j = 0; j < nalias; j++)
            if (alias[j].to == objs[i]) { objs[i] = alias[j].from; break; }
    pthread_mutex_unlock(&sess_lock);
    return rv;
}

/* Makes object o anew from its attributes in list, with r in place of its own;
   o is destroyed and the caller's handle stays an alias of the new object. */
static CK_RV remake(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE o, const CK_ATTRIBUTE_TYPE *list, CK_ULONG n,
                    const CK_ATTRIBUTE *r)
{
    SOFT(f);
    CK_ATTRIBUTE t[24];
    CK_ULONG i, k, total = 0;
    CK_OBJECT_HANDLE nh;
    unsigned char *buf;
    CK_RV rv;
    for (i = 0; i < n; i++) { t[i].type = list[i]; t[i].pValue = NULL; t[i].ulValueLen = 0; }
    if ((rv = f->C_GetAttributeValue(h, o, t, n)) != CKR_OK) return rv;
    for (i = 0; i < n; i++) {
        if (t[i].type == r->type) t[i].ulValueLen = 0;
        total += t[i].ulValueLen;
    }
    if (!(buf = malloc(total + 1))) return CKR_HOST_MEMORY;
    for (i = 0, total = 0; i < n; i++) { t[i].pValue = t[i].ulValueLen ? buf + total : NULL; total += t[i].ulValueLen; }
    if ((rv = f->C_GetAttributeValue(h, o, t, n)) == CKR_OK) {
        for (i = k = 0; i < n; i++)
            if (t[i].pValue) t[k++] = t[i]; /* none empty: no empty label, application, object id, dates */
        t[k++] = *r;
        if ((rv = f->C_CreateObject(h, t, k, &nh)) == CKR_OK) {
            if ((rv = f->C_DestroyObject(h, o)) == CKR_OK) add_alias(o, nh);
            else f->C_DestroyObject(h, nh);
        }
    }
    free(buf);
    return rv;
}

/* The token rewrites a data object's CKA_VALUE and a certificate's CKA_LABEL even when the certificate
   is not modifiable; SoftHSM2 holds both read-only. So the other attributes of the template are
   written first, then the object is made anew with the new value or label. */
CK_RV C_SetAttributeValue(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE o, CK_ATTRIBUTE_PTR tpl, CK_ULONG n)
{
    static const CK_ATTRIBUTE_TYPE data[] = { CKA_CLASS, CKA_TOKEN, CKA_PRIVATE, CKA_MODIFIABLE, CKA_LABEL,
                                              CKA_APPLICATION, CKA_OBJECT_ID };
    static const CK_ATTRIBUTE_TYPE cert[] = { CKA_CLASS, CKA_TOKEN, CKA_PRIVATE, CKA_MODIFIABLE, CKA_LABEL,
        CKA_CERTIFICATE_TYPE, CKA_TRUSTED, CKA_CERTIFICATE_CATEGORY, CKA_START_DATE, CKA_END_DATE, CKA_SUBJECT,
        CKA_ID, CKA_ISSUER, CKA_SERIAL_NUMBER, CKA_VALUE, CKA_URL, CKA_HASH_OF_SUBJECT_PUBLIC_KEY,
        CKA_HASH_OF_ISSUER_PUBLIC_KEY, CKA_JAVA_MIDP_SECURITY_DOMAIN };
    SOFT(f);
    CK_OBJECT_CLASS cls;
    CK_BBOOL mod = CK_TRUE;
    CK_ATTRIBUTE c[2] = { { CKA_CLASS, &cls, sizeof cls }, { CKA_MODIFIABLE, &mod, sizeof mod } };
    CK_ATTRIBUTE *v = NULL, *rest;
    CK_ULONG i, k = 0;
    CK_RV rv;
    o = current(o);
    for (i = 0; tpl && i < n; i++)
        if (tpl[i].type == CKA_VALUE) v = &tpl[i];
    if (f->C_GetAttributeValue(h, o, c, 2) != CKR_OK) return f->C_SetAttributeValue(h, o, tpl, n);
    if (cls == CKO_CERTIFICATE && !mod && tpl && n == 1 && tpl[0].type == CKA_LABEL)
        return remake(h, o, cert, sizeof cert / sizeof cert[0], tpl);
    if (!v || cls != CKO_DATA) return f->C_SetAttributeValue(h, o, tpl, n);
    if (!mod) return CKR_ATTRIBUTE_READ_ONLY;
    if (!(rest = malloc(n * sizeof *rest))) return CKR_HOST_MEMORY;
    for (i = 0; i < n; i++)
        if (tpl[i].type != CKA_VALUE) rest[k++] = tpl[i];
    rv = k ? f->C_SetAttributeValue(h, o, rest, k) : CKR_OK;
    free(rest);
    return rv != CKR_OK ? rv : remake(h, o, data, sizeof data / sizeof data[0], v);
}

CK_RV C_InitToken(CK_SLOT_ID slot, CK_UTF8CHAR_PTR pin, CK_ULONG len, CK_UTF8CHAR_PTR label)
{
    return init_token(slot, pin, len, label, NULL, 0, 0, 0);
}

CK_RV C_Login(CK_SESSION_HANDLE h, CK_USER_TYPE ut, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    SOFT(f);
    char dir[PLEN];
    if (session_dir(h, dir) != CKR_OK) return f->C_Login(h, ut, pin, len);
    CK_RV rv = counted_login(h, ut, pin, len, dir, 0);
    if (rv == CKR_OK && (ut == CKU_USER || ut == CKU_SO))
        record(dir, ut == CKU_SO ? EV_SO_LOGIN : EV_USER_LOGIN);
    return rv;
}

CK_RV C_SetPIN(CK_SESSION_HANDLE h, CK_UTF8CHAR_PTR oldPin, CK_ULONG oldLen, CK_UTF8CHAR_PTR newPin, CK_ULONG newLen)
{
    SOFT(f);
    CK_SESSION_INFO si;
    char dir[PLEN];
    int known = f->C_GetSessionInfo(h, &si) == CKR_OK;
    CK_RV rv = f->C_SetPIN(h, oldPin, oldLen, newPin, newLen);
    if (rv == CKR_OK && known && slot_dir(si.slotID, dir) == CKR_OK)
        record(dir, si.state == CKS_RW_SO_FUNCTIONS ? EV_SO_PIN_CHANGE : EV_USER_PIN_CHANGE);
    return rv;
}

CK_RV C_InitPIN(CK_SESSION_HANDLE h, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    SOFT(f);
    char dir[PLEN];
    unsigned char t[4];
    CK_RV rv = f->C_InitPIN(h, pin, len);
    if (rv == CKR_OK && session_dir(h, dir) == CKR_OK) {
        pthread_mutex_lock(&state_lock);
        get_tries(dir, t);
        t[3] = t[2];
        write_file(dir, "tries", t, 4, "wb");
        pthread_mutex_unlock(&state_lock);
        record(dir, EV_USER_PIN_UNLOCK);
    }
    return rv;
}

/* ---- vendor exports ---- */

SOLRODOR_EXPORT CK_RV SOLRODOR_FreeBuffer(CK_BYTE_PTR p)
{
    free(p);
    return CKR_OK;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_InitToken(CK_SLOT_ID slot, CK_BYTE_PTR soPin, CK_ULONG len, CK_BYTE_PTR label32,
                                         CK_BYTE soTries, CK_BYTE userTries)
{
    return init_token(slot, soPin, len, label32, NULL, soTries, userTries, 1);
}

SOLRODOR_EXPORT CK_RV SOLRODOR_InitTokenProfile(CK_SLOT_ID slot, CK_BYTE_PTR soPin, CK_ULONG len, CK_BYTE_PTR label32,
                                                CK_BYTE soTries, CK_BYTE userTries, CK_BYTE_PTR profile17)
{
    if (!profile17) return CKR_ARGUMENTS_BAD;
    return init_token(slot, soPin, len, label32, profile17, soTries, userTries, 1);
}

SOLRODOR_EXPORT CK_RV SOLRODOR_GetProfile(CK_SLOT_ID slot, CK_BYTE_PTR profile17)
{
    char dir[PLEN];
    if (!profile17) return CKR_ARGUMENTS_BAD;
    CK_RV rv = slot_dir(slot, dir);
    if (rv == CKR_OK) get_profile(dir, profile17);
    return rv;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_CheckSm(CK_SLOT_ID slot, CK_ULONG_PTR result)
{
    char dir[PLEN];
    unsigned char p[PROFILE_LEN];
    if (!result) return CKR_ARGUMENTS_BAD;
    CK_RV rv = slot_dir(slot, dir);
    if (rv != CKR_OK) return rv;
    get_profile(dir, p);
    *result = p[15];
    return CKR_OK;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_Enroll(CK_SESSION_HANDLE h)
{
    char dir[PLEN];
    unsigned char p[PROFILE_LEN];
    CK_RV rv = session_dir(h, dir);
    if (rv != CKR_OK) return rv;
    get_profile(dir, p);
    if (!(p[16] & 0x0C)) return CKR_FUNCTION_NOT_SUPPORTED;
    record(dir, EV_ENROLL);
    return CKR_OK;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_GetHistory(CK_SESSION_HANDLE h, CK_BYTE_PTR *hist, CK_ULONG_PTR len)
{
    char dir[PLEN];
    unsigned char *b = NULL;
    if (!hist || !len) return CKR_ARGUMENTS_BAD;
    CK_RV rv = session_dir(h, dir);
    if (rv != CKR_OK) return rv;
    pthread_mutex_lock(&state_lock);
    long n = read_file(dir, "history", &b);
    pthread_mutex_unlock(&state_lock);
    if (n < 0 && !(b = malloc(1))) return CKR_HOST_MEMORY;
    *hist = b;
    *len = n < 0 ? 0 : (CK_ULONG)(n - n % 6);
    return CKR_OK;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_CspFormat(CK_SLOT_ID slot, CK_BYTE_PTR pin, CK_ULONG len)
{
    SOFT(f);
    char dir[PLEN], cp[PLEN];
    CK_SESSION_HANDLE h;
    CK_SESSION_INFO si;
    CK_RV rv = slot_dir(slot, dir);
    if (rv != CKR_OK) return rv;
    if ((rv = f->C_OpenSession(slot, CKF_SERIAL_SESSION | CKF_RW_SESSION, NULL, NULL, &h)) != CKR_OK) return rv;
    if ((rv = f->C_GetSessionInfo(h, &si)) == CKR_OK)
        rv = si.state == CKS_RW_SO_FUNCTIONS ? CKR_USER_ANOTHER_ALREADY_LOGGED_IN
                                             : counted_login(h, CKU_USER, pin, len, dir, 1);
    if (rv == CKR_OK) {
        snprintf(cp, sizeof cp, "%s/cryptopro", dir);
        clear_dir(cp);
        record(dir, EV_CSP_FORMAT | SRC_CSP);
    }
    f->C_CloseSession(h);
    return rv;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

/* Container name length in bytes for "<hex>.cer", or -1. */
static long container_len(const char *fn)
{
    size_t n = strlen(fn);
    if (n < 4 || strcmp(fn + n - 4, ".cer") || (n - 4) % 2) return -1;
    for (size_t i = 0; i < n - 4; i++)
        if (hexval(fn[i]) < 0) return -1;
    return (long)(n - 4) / 2;
}

/* DER length; returns its size, writes it when out != NULL. */
static size_t der_len(unsigned char *out, size_t n)
{
    size_t k = 0;
    if (n < 128) { if (out) out[0] = (unsigned char)n; return 1; }
    for (size_t v = n; v; v >>= 8) k++;
    if (out) {
        out[0] = 0x80 | k;
        for (size_t i = 0; i < k; i++) out[k - i] = (unsigned char)(n >> (8 * i));
    }
    return k + 1;
}

static int cmp_str(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

SOLRODOR_EXPORT CK_RV SOLRODOR_GetCryptoProInfo(CK_SLOT_ID slot, CK_BYTE_PTR *info, CK_ULONG_PTR len)
{
    char dir[PLEN];
    char **names = NULL;
    size_t nn = 0, cap = 0, total = 0;
    struct dirent *e;
    if (!info || !len) return CKR_ARGUMENTS_BAD;
    *info = NULL;
    *len = 0;
    CK_RV rv = slot_dir(slot, dir);
    if (rv != CKR_OK) return rv;
    strncat(dir, "/cryptopro", PLEN - strlen(dir) - 1);
    DIR *d = opendir(dir);
    if (!d) return CKR_OK;
    while ((e = readdir(d)) != NULL) {
        if (container_len(e->d_name) < 0) continue;
        if (nn == cap) {
            char **t = realloc(names, (cap = cap * 2 + 8) * sizeof *names);
            if (!t) { rv = CKR_HOST_MEMORY; break; }
            names = t;
        }
        if (!(names[nn] = strdup(e->d_name))) { rv = CKR_HOST_MEMORY; break; }
        total += container_len(names[nn++]) + 12;
    }
    closedir(d);
    unsigned char *out = rv == CKR_OK && nn ? malloc(total) : NULL;
    if (nn && !out) rv = CKR_HOST_MEMORY;
    if (out) {
        size_t pos = 0;
        qsort(names, nn, sizeof *names, cmp_str);
        for (size_t i = 0; i < nn; i++) {
            size_t n = container_len(names[i]);
            size_t inner = 1 + der_len(NULL, n) + n;
            out[pos++] = 0x30;
            pos += der_len(out + pos, inner);
            out[pos++] = 0x04;
            pos += der_len(out + pos, n);
            for (size_t j = 0; j < n; j++, pos++)
                out[pos] = (unsigned char)(hexval(names[i][2 * j]) << 4 | hexval(names[i][2 * j + 1]));
        }
        *info = out;
        *len = pos;
    }
    for (size_t i = 0; i < nn; i++) free(names[i]);
    free(names);
    return rv;
}

/* Not found: CKR_OK with *cert = NULL, *certLen = 0. */
SOLRODOR_EXPORT CK_RV SOLRODOR_GetCryptoProCertificate(CK_SLOT_ID slot, CK_BYTE_PTR name, CK_ULONG nameLen,
                                                       CK_BYTE_PTR *cert, CK_ULONG_PTR certLen)
{
    static const char hex[] = "0123456789ABCDEF";
    char dir[PLEN];
    unsigned char *b;
    if (!cert || !certLen || (!name && nameLen)) return CKR_ARGUMENTS_BAD;
    *cert = NULL;
    *certLen = 0;
    CK_RV rv = slot_dir(slot, dir);
    if (rv != CKR_OK) return rv;
    char *fn = malloc(2 * nameLen + 5);
    if (!fn) return CKR_HOST_MEMORY;
    for (CK_ULONG i = 0; i < nameLen; i++) {
        fn[2 * i] = hex[name[i] >> 4];
        fn[2 * i + 1] = hex[name[i] & 15];
    }
    strcpy(fn + 2 * nameLen, ".cer");
    strncat(dir, "/cryptopro", PLEN - strlen(dir) - 1);
    long n = read_file(dir, fn, &b);
    free(fn);
    if (n >= 0) { *cert = b; *certLen = (CK_ULONG)n; }
    return CKR_OK;
}
