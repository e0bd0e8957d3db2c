/* Stands in for psapi.dll: emptying a working set changes nothing on Linux. Process handles are
 * Mono's own; any but 0 names a process. */
#include "win32.h"

BOOL EmptyWorkingSet(HANDLE process) { return process != 0; }
