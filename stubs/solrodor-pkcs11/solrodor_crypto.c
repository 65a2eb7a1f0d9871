/* Stand-in for the token maker's PKCS#11 library: PKCS#12 import, PKCS#10 requests and CMS (PKCS#7)
   signing/verification. Hands on to OpenSSL for ASN.1, CMS and PKCS#12; every private-key operation
   runs on the token (SoftHSM2) through C_Sign, so the private key never leaves it. */
#define OPENSSL_SUPPRESS_DEPRECATED /* RSA_METHOD / EC_KEY_METHOD are deprecated in OpenSSL 3 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/bn.h>
#include <openssl/cms.h>
#include <openssl/ec.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/provider.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>
#include "solrodor.h"

#define P11 (solrodor_soft())

/* The token key that a wrapped EVP_PKEY signs with; rv keeps the token's error. */
typedef struct { CK_SESSION_HANDLE s; CK_OBJECT_HANDLE key; CK_RV rv; } tok_key;

static int rsa_idx = -1, ec_idx = -1;
static RSA_METHOD *rsa_meth;
static EC_KEY_METHOD *ec_meth;

/* C_SignInit + C_Sign on the token; returns the signature length, 0 on error. */
static CK_ULONG tok_sign(tok_key *k, CK_MECHANISM_TYPE mt, const unsigned char *in, CK_ULONG inlen,
                         unsigned char *out, CK_ULONG outmax)
{
    CK_MECHANISM m = { mt, NULL, 0 };
    CK_ULONG n = outmax;
    CK_RV rv = P11->C_SignInit(k->s, &m, k->key);
    if (rv == CKR_OK) rv = P11->C_Sign(k->s, (CK_BYTE_PTR)in, inlen, out, &n);
    if (rv != CKR_OK) { k->rv = rv; return 0; }
    return n;
}

/* RSA private "encrypt" of a DigestInfo (PKCS#1 v1.5 signature) = CKM_RSA_PKCS on the token. */
static int rsa_priv_enc(int flen, const unsigned char *from, unsigned char *to, RSA *rsa, int padding)
{
    tok_key *k = RSA_get_ex_data(rsa, rsa_idx);
    CK_ULONG n;
    if (!k || padding != RSA_PKCS1_PADDING) return -1;
    n = tok_sign(k, CKM_RSA_PKCS, from, (CK_ULONG)flen, to, (CK_ULONG)RSA_size(rsa));
    return n ? (int)n : -1;
}

/* ECDSA over the hash = CKM_ECDSA on the token; raw r||s becomes an ECDSA_SIG. */
static ECDSA_SIG *ec_sign_sig(const unsigned char *dgst, int dlen, const BIGNUM *kinv, const BIGNUM *r,
                              EC_KEY *ec)
{
    tok_key *k = EC_KEY_get_ex_data(ec, ec_idx);
    unsigned char buf[512];
    CK_ULONG n;
    ECDSA_SIG *sig;
    BIGNUM *br, *bs;
    (void)kinv; (void)r;
    if (!k || !(n = tok_sign(k, CKM_ECDSA, dgst, (CK_ULONG)dlen, buf, sizeof buf)) || n % 2) return NULL;
    sig = ECDSA_SIG_new();
    br = BN_bin2bn(buf, (int)n / 2, NULL);
    bs = BN_bin2bn(buf + n / 2, (int)n / 2, NULL);
    if (sig && br && bs && ECDSA_SIG_set0(sig, br, bs)) return sig;
    ECDSA_SIG_free(sig); BN_free(br); BN_free(bs);
    return NULL;
}

static pthread_once_t meth_once = PTHREAD_ONCE_INIT;

static void make_methods(void)
{
    int (*sign)(int, const unsigned char *, int, unsigned char *, unsigned int *, const BIGNUM *,
                const BIGNUM *, EC_KEY *);
    int (*setup)(EC_KEY *, BN_CTX *, BIGNUM **, BIGNUM **);
    rsa_idx = RSA_get_ex_new_index(0, NULL, NULL, NULL, NULL);
    ec_idx = EC_KEY_get_ex_new_index(0, NULL, NULL, NULL, NULL);
    if ((ec_meth = EC_KEY_METHOD_new(EC_KEY_OpenSSL()))) {
        EC_KEY_METHOD_get_sign(EC_KEY_OpenSSL(), &sign, &setup, NULL);
        EC_KEY_METHOD_set_sign(ec_meth, sign, setup, ec_sign_sig);
    }
    if ((rsa_meth = RSA_meth_dup(RSA_PKCS1_OpenSSL()))) RSA_meth_set_priv_enc(rsa_meth, rsa_priv_enc);
}

/* The RSA / EC methods whose private operations go to the token, made once. */
static int init_methods(void)
{
    pthread_once(&meth_once, make_methods);
    return rsa_meth && ec_meth;
}

/* A copy of the public key pub whose private operations are done by token key k. */
static EVP_PKEY *wrap(EVP_PKEY *pub, tok_key *k)
{
    EVP_PKEY *p;
    if (!pub || !init_methods() || !(p = EVP_PKEY_new())) return NULL;
    if (EVP_PKEY_get_base_id(pub) == EVP_PKEY_RSA) {
        RSA *r = EVP_PKEY_get1_RSA(pub);
        if (r && RSA_set_method(r, rsa_meth) && RSA_set_ex_data(r, rsa_idx, k) && EVP_PKEY_assign_RSA(p, r))
            return p;
        RSA_free(r);
    } else if (EVP_PKEY_get_base_id(pub) == EVP_PKEY_EC) {
        EC_KEY *e = EVP_PKEY_get1_EC_KEY(pub);
        if (e && EC_KEY_set_method(e, ec_meth) && EC_KEY_set_ex_data(e, ec_idx, k) && EVP_PKEY_assign_EC_KEY(p, e))
            return p;
        EC_KEY_free(e);
    }
    EVP_PKEY_free(p);
    return NULL;
}

/* Reads one attribute into a malloc'ed buffer. */
static CK_RV get_attr(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE o, CK_ATTRIBUTE_TYPE t, unsigned char **v, CK_ULONG *n)
{
    CK_ATTRIBUTE a = { t, NULL, 0 };
    CK_RV rv = P11->C_GetAttributeValue(s, o, &a, 1);
    *v = NULL;
    if (rv != CKR_OK) return rv;
    if (a.ulValueLen == CK_UNAVAILABLE_INFORMATION) return CKR_ATTRIBUTE_TYPE_INVALID;
    if (!(a.pValue = *v = malloc(a.ulValueLen + 1))) return CKR_HOST_MEMORY;
    if ((rv = P11->C_GetAttributeValue(s, o, &a, 1)) != CKR_OK) { free(*v); *v = NULL; }
    *n = a.ulValueLen;
    return rv;
}

/* Hands a DER buffer from OpenSSL to the caller as a malloc'ed copy (freed by SOLRODOR_FreeBuffer). */
static CK_RV put_out(unsigned char *d, int n, CK_BYTE_PTR *o, CK_ULONG_PTR on)
{
    CK_RV rv = CKR_OK;
    if (n <= 0) rv = CKR_FUNCTION_FAILED;
    else if (!(*o = malloc((size_t)n))) rv = CKR_HOST_MEMORY;
    else { memcpy(*o, d, (size_t)n); *on = (CK_ULONG)n; }
    OPENSSL_free(d);
    return rv;
}

/* The certificate object, its private key (same CKA_ID) and an EVP_PKEY signing with it. */
typedef struct { tok_key k; X509 *cert; EVP_PKEY *pkey; } signer;

static CK_RV signer_open(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE hCert, signer *g)
{
    unsigned char *der = NULL, *id = NULL;
    const unsigned char *p;
    CK_ULONG dn = 0, idn = 0, n = 0;
    CK_OBJECT_CLASS c = CKO_PRIVATE_KEY;
    CK_ATTRIBUTE t[2] = { { CKA_CLASS, &c, sizeof c }, { CKA_ID, NULL, 0 } };
    CK_SESSION_INFO si;
    EVP_PKEY *pub = NULL;
    CK_RV rv;
    memset(g, 0, sizeof *g);
    g->k.s = s;
    if (!P11) return CKR_GENERAL_ERROR;
    if ((rv = get_attr(s, hCert, CKA_VALUE, &der, &dn)) != CKR_OK ||
        (rv = get_attr(s, hCert, CKA_ID, &id, &idn)) != CKR_OK) goto end;
    t[1].pValue = id; t[1].ulValueLen = idn;
    if ((rv = P11->C_FindObjectsInit(s, t, 2)) != CKR_OK) goto end;
    rv = P11->C_FindObjects(s, &g->k.key, 1, &n);
    P11->C_FindObjectsFinal(s);
    if (rv == CKR_OK && n == 0) { /* private objects are invisible before login */
        rv = CKR_KEY_HANDLE_INVALID;
        if (P11->C_GetSessionInfo(s, &si) == CKR_OK &&
            (si.state == CKS_RO_PUBLIC_SESSION || si.state == CKS_RW_PUBLIC_SESSION)) rv = CKR_USER_NOT_LOGGED_IN;
    }
    if (rv != CKR_OK) goto end;
    p = der;
    if (!(g->cert = d2i_X509(NULL, &p, (long)dn))) rv = CKR_ATTRIBUTE_VALUE_INVALID;
    else if (!(g->pkey = wrap(pub = X509_get_pubkey(g->cert), &g->k))) rv = CKR_KEY_TYPE_INCONSISTENT;
end:
    EVP_PKEY_free(pub); free(der); free(id);
    return rv;
}

static void signer_close(signer *g)
{
    EVP_PKEY_free(g->pkey); X509_free(g->cert);
    ERR_clear_error();
}

/* CMS SignedData over data (SHA-256, signed attributes, certificate included); flags & 1: detached. */
static CK_RV cms_sign(signer *g, const CK_BYTE *data, CK_ULONG len, CK_ULONG flags, CK_BYTE_PTR *sig, CK_ULONG_PTR sigLen)
{
    unsigned int f = CMS_BINARY | CMS_NOSMIMECAP | ((flags & 1) ? CMS_DETACHED : 0);
    BIO *in = BIO_new_mem_buf(len ? (const void *)data : "", (int)len);
    CMS_ContentInfo *cms = NULL;
    unsigned char *der = NULL;
    int n = -1;
    g->k.rv = CKR_OK;
    if (in && (cms = CMS_sign(NULL, NULL, NULL, NULL, f | CMS_PARTIAL)) &&
        CMS_add1_signer(cms, g->cert, g->pkey, EVP_sha256(), f) && CMS_final(cms, in, NULL, f) == 1)
        n = i2d_CMS_ContentInfo(cms, &der);
    CMS_ContentInfo_free(cms); BIO_free(in);
    if (n <= 0) { OPENSSL_free(der); return g->k.rv != CKR_OK ? g->k.rv : CKR_FUNCTION_FAILED; }
    return put_out(der, n, sig, sigLen);
}

SOLRODOR_EXPORT CK_RV SOLRODOR_Pkcs7Sign(CK_SESSION_HANDLE s, CK_BYTE_PTR data, CK_ULONG len, CK_OBJECT_HANDLE hCert,
                                         CK_ULONG flags, CK_BYTE_PTR *sig, CK_ULONG_PTR sigLen)
{
    signer g;
    CK_RV rv;
    if (!sig || !sigLen || (!data && len)) return CKR_ARGUMENTS_BAD;
    if ((rv = signer_open(s, hCert, &g)) == CKR_OK) rv = cms_sign(&g, data, len, flags, sig, sigLen);
    signer_close(&g);
    return rv;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_Pkcs7SignFast(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE hCert, CK_ULONG flags,
                                             CK_ATTRIBUTE_PTR pTemplate, CK_ULONG ulCount)
{
    CK_SOLRODOR_PKCS7_FAST_SIGN_INFO *fi = NULL;
    signer g;
    CK_ULONG i;
    CK_RV rv;
    for (i = 0; pTemplate && i < ulCount; i++)
        if (pTemplate[i].type == CKA_SOLRODOR_PKCS7_FAST_SIGN_INFO) fi = pTemplate[i].pValue;
    if (!fi || !fi->InitCb || !fi->FinishCb) return CKR_ARGUMENTS_BAD;
    rv = signer_open(s, hCert, &g);
    for (i = 0; rv == CKR_OK; i++) { /* document i: take it, sign it, hand the signature back */
        CK_BYTE_PTR d = NULL, sg = NULL;
        CK_ULONG dl = 0, sl = 0;
        if ((rv = fi->InitCb(fi->pParameterInitCb, i, &d, &dl)) != CKR_OK || !d) break;
        if ((rv = cms_sign(&g, d, dl, flags, &sg, &sl)) != CKR_OK) break;
        rv = fi->FinishCb(fi->pParameterFinishCb, i, sg, sl);
        free(sg);
    }
    signer_close(&g);
    return rv;
}

/* Does the CRL (DER or PEM) list one of the signers (same issuer, same serial)? */
static int revoked(const unsigned char *der, CK_ULONG n, STACK_OF(X509) *signers)
{
    const unsigned char *p = der;
    X509_CRL *crl = d2i_X509_CRL(NULL, &p, (long)n);
    X509_REVOKED *r;
    int i, hit = 0;
    if (!crl) {
        BIO *b = BIO_new_mem_buf(der, (int)n);
        crl = b ? PEM_read_bio_X509_CRL(b, NULL, NULL, NULL) : NULL;
        BIO_free(b);
    }
    for (i = 0; crl && i < sk_X509_num(signers); i++) {
        X509 *x = sk_X509_value(signers, i);
        if (!X509_NAME_cmp(X509_CRL_get_issuer(crl), X509_get_issuer_name(x)) &&
            X509_CRL_get0_by_serial(crl, &r, X509_get0_serialNumber(x)) == 1) hit = 1;
    }
    X509_CRL_free(crl);
    return hit;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_Pkcs7VerifyEx(CK_SESSION_HANDLE s, CK_BYTE_PTR p7, CK_ULONG len, CK_BYTE_PTR data,
                                             CK_ULONG dataLen, CK_BYTE_PTR *crls, CK_ULONG_PTR crlLens,
                                             CK_ULONG crlCount, CK_BBOOL offline)
{
    const unsigned char *p = p7;
    CMS_ContentInfo *cms;
    ASN1_OCTET_STRING **c;
    STACK_OF(X509) *signers;
    CK_SESSION_INFO si;
    BIO *dc = NULL;
    CK_ULONG i;
    CK_RV rv = CKR_SIGNATURE_INVALID;
    if (!p7 || !len || (!data && dataLen)) return CKR_ARGUMENTS_BAD;
    if (!P11) return CKR_GENERAL_ERROR;
    if ((rv = P11->C_GetSessionInfo(s, &si)) != CKR_OK) return rv;
    rv = CKR_SIGNATURE_INVALID;
    if (!(cms = d2i_CMS_ContentInfo(NULL, &p, (long)len))) goto end;
    c = CMS_get0_content(cms);
    if (c && *c) { /* attached content: data, when given, must be that content */
        if (data && ((CK_ULONG)ASN1_STRING_length(*c) != dataLen || memcmp(ASN1_STRING_get0_data(*c), data, dataLen)))
            goto end;
    } else if (data && !(dc = BIO_new_mem_buf(dataLen ? (const void *)data : "", (int)dataLen))) goto end;
    if (CMS_verify(cms, NULL, NULL, dc, NULL, CMS_NO_SIGNER_CERT_VERIFY | CMS_BINARY) != 1) goto end;
    rv = CKR_OK;
    if (!offline && crls && crlLens && (signers = CMS_get0_signers(cms))) {
        for (i = 0; i < crlCount; i++)
            if (crls[i] && crlLens[i] && revoked(crls[i], crlLens[i], signers)) rv = CKR_SIGNATURE_INVALID;
        sk_X509_free(signers);
    }
end:
    BIO_free(dc); CMS_ContentInfo_free(cms);
    ERR_clear_error();
    return rv;
}

/* The public key object's key as an EVP_PKEY (RSA: modulus + exponent; EC: params + point). */
static CK_RV read_pub(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE h, EVP_PKEY **out)
{
    unsigned char *a = NULL, *b = NULL;
    const unsigned char *q;
    CK_ULONG an = 0, bn = 0;
    CK_KEY_TYPE kt;
    CK_ATTRIBUTE t = { CKA_KEY_TYPE, &kt, sizeof kt };
    EVP_PKEY *p = EVP_PKEY_new();
    int ok = 0;
    CK_RV rv = P11->C_GetAttributeValue(s, h, &t, 1);
    if (rv == CKR_OK && kt == CKK_RSA) {
        if ((rv = get_attr(s, h, CKA_MODULUS, &a, &an)) == CKR_OK &&
            (rv = get_attr(s, h, CKA_PUBLIC_EXPONENT, &b, &bn)) == CKR_OK) {
            RSA *r = RSA_new();
            BIGNUM *n = BN_bin2bn(a, (int)an, NULL), *e = BN_bin2bn(b, (int)bn, NULL);
            if (r && n && e && RSA_set0_key(r, n, e, NULL)) {
                n = e = NULL;
                if (p && EVP_PKEY_assign_RSA(p, r)) { r = NULL; ok = 1; }
            }
            RSA_free(r); BN_free(n); BN_free(e);
        }
    } else if (rv == CKR_OK && kt == CKK_EC) {
        if ((rv = get_attr(s, h, CKA_EC_PARAMS, &a, &an)) == CKR_OK &&
            (rv = get_attr(s, h, CKA_EC_POINT, &b, &bn)) == CKR_OK) {
            ASN1_OCTET_STRING *os;
            ASN1_OBJECT *o;
            EC_KEY *ec;
            q = a;
            o = d2i_ASN1_OBJECT(NULL, &q, (long)an);
            ec = o ? EC_KEY_new_by_curve_name(OBJ_obj2nid(o)) : NULL;
            q = b;
            os = d2i_ASN1_OCTET_STRING(NULL, &q, (long)bn); /* CKA_EC_POINT: DER OCTET STRING, or raw */
            if (ec && ((os && q == b + bn && EC_KEY_oct2key(ec, os->data, (size_t)os->length, NULL)) ||
                       EC_KEY_oct2key(ec, b, bn, NULL)) && p && EVP_PKEY_assign_EC_KEY(p, ec)) { ec = NULL; ok = 1; }
            EC_KEY_free(ec); ASN1_OBJECT_free(o); ASN1_OCTET_STRING_free(os);
        }
    } else if (rv == CKR_OK) rv = CKR_KEY_TYPE_INCONSISTENT;
    free(a); free(b);
    if (rv == CKR_OK && !ok) rv = CKR_KEY_TYPE_INCONSISTENT;
    if (rv != CKR_OK) { EVP_PKEY_free(p); p = NULL; }
    *out = p;
    return rv;
}

/* One extension from OpenSSL's text syntax; the name may be a short/long name or a dotted OID. */
static X509_EXTENSION *make_ext(X509V3_CTX *ctx, const char *name, const char *val)
{
    X509_EXTENSION *e = X509V3_EXT_nconf(NULL, ctx, name, val);
    int nid;
    if (!e && (nid = OBJ_txt2nid(name)) != NID_undef) e = X509V3_EXT_nconf_nid(NULL, ctx, nid, val);
    return e;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_CreateCSR(CK_SESSION_HANDLE s, CK_OBJECT_HANDLE hPub, char **dn, CK_ULONG dnCount,
                                         CK_OBJECT_HANDLE hPriv, char **attrs, CK_ULONG attrCount, char **exts,
                                         CK_ULONG extCount, CK_BYTE_PTR *csr, CK_ULONG_PTR csrLen)
{
    tok_key k = { s, hPriv, CKR_OK };
    EVP_PKEY *pub = NULL, *key = NULL;
    X509_REQ *req = NULL;
    STACK_OF(X509_EXTENSION) *sk = NULL;
    X509V3_CTX ctx;
    unsigned char *der = NULL;
    CK_ULONG i;
    CK_RV rv;
    if (!csr || !csrLen || (dnCount && !dn) || (attrCount && !attrs) || (extCount && !exts)) return CKR_ARGUMENTS_BAD;
    if (!P11) return CKR_GENERAL_ERROR;
    if ((rv = read_pub(s, hPub, &pub)) != CKR_OK) return rv;
    rv = CKR_FUNCTION_FAILED;
    if (!(key = wrap(pub, &k)) || !(req = X509_REQ_new()) || !X509_REQ_set_version(req, 0) ||
        !X509_REQ_set_pubkey(req, key)) goto end;
    rv = CKR_ARGUMENTS_BAD;
    for (i = 0; i + 1 < dnCount; i += 2) { /* subject, in the given order, each in its attribute's string type
                                               (OpenSSL's table has no OGRNIP) */
        ASN1_OBJECT *o = dn[i] && dn[i + 1] ? OBJ_txt2obj(dn[i], 0) : NULL;
        int ok = o && X509_NAME_add_entry_by_OBJ(X509_REQ_get_subject_name(req), o,
                                                 OBJ_obj2nid(o) == NID_OGRNIP ? V_ASN1_NUMERICSTRING : MBSTRING_UTF8,
                                                 (const unsigned char *)dn[i + 1], -1, -1, 0);
        ASN1_OBJECT_free(o);
        if (!ok) goto end;
    }
    for (i = 0; i + 1 < attrCount; i += 2) {
        ASN1_OBJECT *o = attrs[i] && attrs[i + 1] ? OBJ_txt2obj(attrs[i], 0) : NULL;
        int ok = o && X509_REQ_add1_attr_by_OBJ(req, o, V_ASN1_UTF8STRING, (const unsigned char *)attrs[i + 1],
                                                (int)strlen(attrs[i + 1]));
        ASN1_OBJECT_free(o);
        if (!ok) goto end;
    }
    if (extCount >= 3) {
        X509V3_set_ctx(&ctx, NULL, NULL, req, NULL, 0);
        X509V3_set_ctx_nodb(&ctx);
        if (!(sk = sk_X509_EXTENSION_new_null())) goto end;
        for (i = 0; i + 2 < extCount; i += 3) {
            const char *v = exts[i + 1] ? exts[i + 1] : "";
            char *cv = malloc(strlen(v) + 10);
            X509_EXTENSION *e = NULL;
            if (cv && exts[i]) {
                sprintf(cv, "%s%s", exts[i + 2] && !strcmp(exts[i + 2], "1") ? "critical," : "", v);
                e = make_ext(&ctx, exts[i], cv);
            }
            free(cv);
            if (!e || !sk_X509_EXTENSION_push(sk, e)) { X509_EXTENSION_free(e); goto end; }
        }
        if (!X509_REQ_add_extensions(req, sk)) goto end;
    }
    if (X509_REQ_sign(req, key, EVP_sha256()) <= 0) { rv = k.rv != CKR_OK ? k.rv : CKR_FUNCTION_FAILED; goto end; }
    rv = put_out(der, i2d_X509_REQ(req, &der), csr, csrLen);
end:
    sk_X509_EXTENSION_pop_free(sk, X509_EXTENSION_free);
    X509_REQ_free(req); EVP_PKEY_free(key); EVP_PKEY_free(pub);
    ERR_clear_error();
    return rv;
}

/* Appends a big number attribute (OPENSSL_malloc'ed buffer kept in *keep for freeing). */
static void add_bn(CK_ATTRIBUTE *t, CK_ULONG *n, CK_ATTRIBUTE_TYPE type, const BIGNUM *b, int len, unsigned char **keep)
{
    if (!b) return;
    if (len <= 0) len = BN_num_bytes(b);
    if (!(*keep = OPENSSL_malloc((size_t)len + 1)) || BN_bn2binpad(b, *keep, len) < 0) return;
    t[*n].type = type; t[*n].pValue = *keep; t[*n].ulValueLen = (CK_ULONG)len;
    (*n)++;
}

SOLRODOR_EXPORT CK_RV SOLRODOR_LoadP12(CK_SESSION_HANDLE s, CK_BYTE_PTR buf, CK_ULONG len, char *password)
{
    const unsigned char *p = buf;
    PKCS12 *p12;
    EVP_PKEY *pk = NULL;
    X509 *x = NULL;
    STACK_OF(X509) *ca = NULL;
    CK_OBJECT_CLASS cc = CKO_CERTIFICATE, kc = CKO_PRIVATE_KEY, pc = CKO_PUBLIC_KEY;
    CK_CERTIFICATE_TYPE ct = CKC_X_509;
    CK_KEY_TYPE kt;
    CK_BBOOL yes = CK_TRUE, no = CK_FALSE;
    CK_OBJECT_HANDLE hc = 0, hk = 0, hp = 0;
    unsigned char id[EVP_MAX_MD_SIZE], *val = NULL, *subj = NULL, *iss = NULL, *ser = NULL, *u = NULL, *keep[8] = { 0 };
    unsigned int idn = 0;
    int vn, sn, in, srn, j;
    char label[256] = "p12";
    CK_ULONG nk = 0;
    CK_ATTRIBUTE kk[20], pp[10];
    CK_RV rv = CKR_FUNCTION_FAILED;
    if (!buf || !len) return CKR_ARGUMENTS_BAD;
    if (!P11) return CKR_GENERAL_ERROR;
    if (!(p12 = d2i_PKCS12(NULL, &p, (long)len))) return CKR_ARGUMENTS_BAD;
    if (!PKCS12_parse(p12, password, &pk, &x, &ca)) { /* maybe legacy ciphers (RC2, 3DES): retry with them */
        OSSL_PROVIDER_try_load(NULL, "legacy", 1);
        ERR_clear_error();
        if (!PKCS12_parse(p12, password, &pk, &x, &ca)) { rv = CKR_PIN_INCORRECT; goto end; }
    }
    if (!pk || !x) { rv = CKR_ARGUMENTS_BAD; goto end; }
    /* CKA_ID: SHA-1 of the public key's bits; label: the subject's CN */
    X509_pubkey_digest(x, EVP_sha1(), id, &idn);
    j = X509_NAME_get_index_by_NID(X509_get_subject_name(x), NID_commonName, -1);
    if (j >= 0 && (vn = ASN1_STRING_to_UTF8(&u, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(X509_get_subject_name(x), j)))) > 0)
        snprintf(label, sizeof label, "%.*s", vn, (char *)u);
    vn = i2d_X509(x, &val);
    sn = i2d_X509_NAME(X509_get_subject_name(x), &subj);
    in = i2d_X509_NAME(X509_get_issuer_name(x), &iss);
    srn = i2d_ASN1_INTEGER((ASN1_INTEGER *)X509_get0_serialNumber(x), &ser);
    if (vn <= 0 || sn <= 0 || in <= 0 || srn <= 0) goto end;
    {
        CK_ATTRIBUTE t[] = {
            { CKA_CLASS, &cc, sizeof cc }, { CKA_CERTIFICATE_TYPE, &ct, sizeof ct }, { CKA_TOKEN, &yes, sizeof yes },
            { CKA_VALUE, val, (CK_ULONG)vn }, { CKA_SUBJECT, subj, (CK_ULONG)sn }, { CKA_ISSUER, iss, (CK_ULONG)in },
            { CKA_SERIAL_NUMBER, ser, (CK_ULONG)srn }, { CKA_ID, id, idn }, { CKA_LABEL, label, strlen(label) } };
        CK_ATTRIBUTE k[] = {
            { CKA_CLASS, &kc, sizeof kc }, { CKA_KEY_TYPE, &kt, sizeof kt }, { CKA_TOKEN, &yes, sizeof yes },
            { CKA_PRIVATE, &yes, sizeof yes }, { CKA_SIGN, &yes, sizeof yes }, { CKA_DECRYPT, &yes, sizeof yes },
            { CKA_SENSITIVE, &yes, sizeof yes }, { CKA_ID, id, idn }, { CKA_LABEL, label, strlen(label) } };
        CK_ATTRIBUTE pubt[] = { /* the public key; pp[8], pp[9]: RSA modulus + exponent, EC params + point */
            { CKA_CLASS, &pc, sizeof pc }, { CKA_KEY_TYPE, &kt, sizeof kt }, { CKA_TOKEN, &yes, sizeof yes },
            { CKA_PRIVATE, &no, sizeof no }, { CKA_VERIFY, &yes, sizeof yes }, { CKA_ENCRYPT, &yes, sizeof yes },
            { CKA_ID, id, idn }, { CKA_LABEL, label, strlen(label) } };
        memcpy(pp, pubt, sizeof pubt);
        memcpy(kk, k, sizeof k);
        nk = sizeof k / sizeof k[0];
        if (EVP_PKEY_get_base_id(pk) == EVP_PKEY_RSA) {
            const RSA *r = EVP_PKEY_get0_RSA(pk);
            const BIGNUM *n, *e, *d, *p1, *q1, *dp, *dq, *qi;
            RSA_get0_key(r, &n, &e, &d); RSA_get0_factors(r, &p1, &q1); RSA_get0_crt_params(r, &dp, &dq, &qi);
            kt = CKK_RSA;
            add_bn(kk, &nk, CKA_MODULUS, n, 0, &keep[0]); add_bn(kk, &nk, CKA_PUBLIC_EXPONENT, e, 0, &keep[1]);
            add_bn(kk, &nk, CKA_PRIVATE_EXPONENT, d, 0, &keep[2]); add_bn(kk, &nk, CKA_PRIME_1, p1, 0, &keep[3]);
            add_bn(kk, &nk, CKA_PRIME_2, q1, 0, &keep[4]); add_bn(kk, &nk, CKA_EXPONENT_1, dp, 0, &keep[5]);
            add_bn(kk, &nk, CKA_EXPONENT_2, dq, 0, &keep[6]); add_bn(kk, &nk, CKA_COEFFICIENT, qi, 0, &keep[7]);
            if (nk != sizeof k / sizeof k[0] + 8) goto end;
            pp[8] = kk[9]; pp[9] = kk[10];
        } else if (EVP_PKEY_get_base_id(pk) == EVP_PKEY_EC) {
            const EC_KEY *ec = EVP_PKEY_get0_EC_KEY(pk);
            const EC_GROUP *gr = ec ? EC_KEY_get0_group(ec) : NULL;
            int pn = gr ? i2d_ECPKParameters(gr, &keep[0]) : -1;
            kt = CKK_EC;
            if (pn <= 0) goto end;
            kk[nk].type = CKA_EC_PARAMS; kk[nk].pValue = keep[0]; kk[nk++].ulValueLen = (CK_ULONG)pn;
            add_bn(kk, &nk, CKA_VALUE, EC_KEY_get0_private_key(ec), (EC_GROUP_get_degree(gr) + 7) / 8, &keep[1]);
            if (nk != sizeof k / sizeof k[0] + 2) goto end;
            { /* CKA_EC_POINT: the uncompressed point as a DER OCTET STRING */
                unsigned char *pt = NULL;
                int ptn = i2o_ECPublicKey(ec, &pt);
                ASN1_OCTET_STRING *os = ptn > 0 ? ASN1_OCTET_STRING_new() : NULL;
                int on = os && ASN1_OCTET_STRING_set(os, pt, ptn) ? i2d_ASN1_OCTET_STRING(os, &keep[2]) : -1;
                ASN1_OCTET_STRING_free(os); OPENSSL_free(pt);
                if (on <= 0) goto end;
                pp[8] = kk[9];
                pp[9].type = CKA_EC_POINT; pp[9].pValue = keep[2]; pp[9].ulValueLen = (CK_ULONG)on;
            }
        } else { rv = CKR_KEY_TYPE_INCONSISTENT; goto end; }
        if ((rv = P11->C_CreateObject(s, t, sizeof t / sizeof t[0], &hc)) != CKR_OK) goto end;
        if ((rv = P11->C_CreateObject(s, kk, nk, &hk)) != CKR_OK) { P11->C_DestroyObject(s, hc); goto end; }
        if ((rv = P11->C_CreateObject(s, pp, 10, &hp)) != CKR_OK) { P11->C_DestroyObject(s, hk); P11->C_DestroyObject(s, hc); }
    }
end:
    for (; nk > 9; nk--) OPENSSL_cleanse(kk[nk - 1].pValue, kk[nk - 1].ulValueLen); /* key material */
    for (j = 0; j < 8; j++) OPENSSL_free(keep[j]);
    OPENSSL_free(val); OPENSSL_free(subj); OPENSSL_free(iss); OPENSSL_free(ser); OPENSSL_free(u);
    EVP_PKEY_free(pk); X509_free(x); sk_X509_pop_free(ca, X509_free); PKCS12_free(p12);
    ERR_clear_error();
    return rv;
}
