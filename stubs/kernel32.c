/* Stand-in for Windows' kernel32.dll under Mono on Linux: only GetVolumeInformation,
   as Licensing declares it. It gives the serial number of the root file system
   (statvfs("/"), low 32 bits of f_fsid) and returns 0 where statvfs fails. */
#include <stdint.h>
#include <sys/statvfs.h>

int64_t GetVolumeInformation(const char *pathName, char *volumeNameBuffer, uint32_t volumeNameSize,
	uint32_t *volumeSerialNumber, uint32_t *maximumComponentLength, uint32_t *fileSystemFlags,
	char *fileSystemNameBuffer, uint32_t fileSystemNameSize)
{
	struct statvfs info;
	if (statvfs("/", &info) != 0)
		return 0;
	*volumeSerialNumber = (uint32_t)info.f_fsid;
	return 1;
}
