/* Stand-in for the token maker's PKCS#11 library (SoftHSM2 does the standard work).
   Internal declarations shared by the stand-in's source files. */
#ifndef SOLRODOR_H
#define SOLRODOR_H

#include <p11-kit/pkcs11.h>

#define SOLRODOR_EXPORT __attribute__((visibility("default")))

/* Vendor constants (match the managed enums). */
#define CKA_SOLRODOR_PKCS7_FAST_SIGN_INFO 0x80001001UL
#define CKM_SOLRODOR_PKCS7_SIGN_FAST      0x80001001UL
#define CKM_GOSTR3410_2001_KEY_PAIR_GEN   0x80001002UL
#define CKR_SO_PIN_LOCKED                 0x80000001UL

typedef CK_RV (*CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB)(CK_VOID_PTR pParameter, CK_ULONG index,
                                                     CK_BYTE_PTR *ppData, CK_ULONG_PTR pulDataLen);
typedef CK_RV (*CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB)(CK_VOID_PTR pParameter, CK_ULONG index,
                                                       CK_BYTE_PTR pSignature, CK_ULONG ulSignatureLen);

typedef struct {
    CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB InitCb;
    CK_VOID_PTR pParameterInitCb;
    CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB FinishCb;
    CK_VOID_PTR pParameterFinishCb;
} CK_SOLRODOR_PKCS7_FAST_SIGN_INFO;

/* SoftHSM2's own function list, loaded on first use (NULL if it can't be loaded). */
CK_FUNCTION_LIST_PTR solrodor_soft(void);

#endif
