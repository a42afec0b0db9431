/* Stand-in for kernel32.dll: SetDllDirectoryW and IsProcessorFeaturePresent. */
#define EXPORT __attribute__((visibility("default")))

/* The path is UTF-16; the stand-in libraries are found on LD_LIBRARY_PATH, so it only succeeds. */
EXPORT int SetDllDirectoryW(const unsigned short *path) { (void)path; return 1; }
/* Mono binds an explicit EntryPoint = "SetDllDirectory" without the W suffix. */
EXPORT int SetDllDirectory(const unsigned short *path) { return SetDllDirectoryW(path); }

/* No processor feature (AVX, AVX2...) is reported present. */
EXPORT int IsProcessorFeaturePresent(unsigned int feature) { (void)feature; return 0; }
