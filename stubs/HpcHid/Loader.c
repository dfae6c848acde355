/* Part of the HPC HID stand-in (see HpcHid.cpp): built as setupapi.dll.so and kernel32.dll.so, each
   holding no code of its own but needing hid.dll.so from the same folder, so that the runtime's
   lookup of a SetupApi or kernel32 import in either one finds the function in hid.dll.so and all
   three share one set of devices and handles. */
typedef int hpc_hid_loader;
