// Stand-in for the USB HID side of an HPC40/HPC50 gauge, for Linux (no such device here).
//
// Built as hid.dll.so, with setupapi.dll.so and kernel32.dll.so beside it that load it, so that the
// program's own imports in GarvoNia.Common.Win32 (DllImport "hid.dll", "setupapi.dll",
// "kernel32.dll") reach these functions under CoreCLR: the runtime probes "<name>.so" in the
// assembly's folder first. It answers SetupDiGetClassDevs, SetupDiEnumDeviceInterfaces,
// SetupDiGetDeviceInterfaceDetail, SetupDiDestroyDeviceInfoList, HidD_GetHidGuid,
// HidD_GetAttributes, HidD_GetPreparsedData, HidP_GetCaps, CreateFile, ReadFile and WriteFile.
//
// The gauges: PELDELIA_HPC_DRIVE names the folder laid out as a gauge's drive (GarvoNia/Device.xml
// and the rest); several folders may be given, separated by ':', one HID device each. A device
// reports VID 1FA2 and PID 3000 (Model "HPC40 Series") or 3002 ("HPC50 Series"), 65-byte input and
// output reports. A report written is byte 0 report id, bytes 1-4 the command (int32 LE), ASCII
// payload from byte 5; the reply read back is byte 0 report id, 1-4 the command, 5-8 success (int32),
// 9-12 an error code, data from byte 13. Commands carried out on the drive folder:
//   2      GetDeviceId                  data = the GUID of Device.xml
//   3      SetTime "yyyy-MM-ddTHH:mm:ss" the gauge clock is set
//   6      UpdateActiveConfig "name"     Settings/name is taken into Settings/ActiveConfiguration.xml
//   7      UpdateUserCalData "name"      User Calibration/name into User Calibration/UserCalibration.xml
//   0x3EC  UpdateRemoteModuleFile "name pos"      RemoteModules/name into the module file at pos
//   0x3ED  RemoteModuleFirmwareUpgrade "pos name" RemoteModules/name flashed into the module at pos,
//          which then reports the version its file name carries ("APMi.1.5.0.bin" gives 1.5.0)
// A taken file's elements replace those of the same name (calibration modules: the same Type) in
// the active file, their own child elements one by one; the taken file is then removed. Any other
// command is answered with success false. Error codes (the stand-in's own): 1 unknown command,
// 2 file not found, 3 bad argument. If PELDELIA_HPC_LOG names a file, each command carried out is
// appended to it as "drive<TAB>command<TAB>payload<TAB>ok|error n".
#include <cerrno>
#include <chrono>
#include <condition_variable>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <deque>
#include <dirent.h>
#include <fcntl.h>
#include <fstream>
#include <map>
#include <mutex>
#include <sstream>
#include <string>
#include <sys/stat.h>
#include <unistd.h>
#include <vector>

namespace
{
	const int kReportLength = 65;
	const char* kHidGuidText = "{4d1e55b2-f16f-11cf-88cb-001111000030}";
	const unsigned char kHidGuid[16] = {0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30};

	enum Command
	{
		GetDeviceId = 0x02, SetTime = 0x03, UpdateActiveConfig = 0x06, UpdateUserCalData = 0x07,
		UpdateRemoteModuleFile = 0x3EC, RemoteModuleFirmwareUpgrade = 0x3ED
	};
	enum Error { None = 0, UnknownCommand = 1, FileNotFound = 2, BadArgument = 3 };

	struct Gauge
	{
		std::string drive;
		std::string guid;
		int pid;
	};

	struct Handle
	{
		std::string drive;
		int pid;
		std::deque<std::vector<unsigned char>> replies;
	};

	std::mutex g_lock;
	std::condition_variable g_replyReady;
	std::map<intptr_t, Handle> g_handles;
	std::map<std::string, time_t> g_clockOffsets;

	// ---- a small XML tree: enough for the gauge's own flat files ----
	struct Node
	{
		std::string name;
		std::string attributes;
		std::string text;
		std::vector<Node> kids;
	};

	std::string Trim(const std::string& s)
	{
		size_t b = s.find_first_not_of(" \t\r\n");
		if (b == std::string::npos) return "";
		size_t e = s.find_last_not_of(" \t\r\n");
		return s.substr(b, e - b + 1);
	}

	class XmlReader
	{
	public:
		explicit XmlReader(const std::string& s) : _s(s) {}

		bool ReadDocument(Node& root)
		{
			if (_s.compare(0, 3, "\xEF\xBB\xBF") == 0) _p = 3;
			SkipMisc();
			return _p < _s.size() && ReadElement(root);
		}

	private:
		const std::string& _s;
		size_t _p = 0;

		bool Skip(const char* start, const char* end)
		{
			if (_s.compare(_p, strlen(start), start) != 0) return false;
			size_t e = _s.find(end, _p);
			_p = (e == std::string::npos) ? _s.size() : e + strlen(end);
			return true;
		}

		void SkipMisc()
		{
			for (;;)
			{
				while (_p < _s.size() && isspace((unsigned char)_s[_p])) _p++;
				if (!Skip("<?", "?>") && !Skip("<!--", "-->") && !Skip("<!", ">")) return;
			}
		}

		bool ReadElement(Node& n)
		{
			if (_s[_p] != '<') return false;
			size_t nameEnd = _s.find_first_of(" \t\r\n/>", ++_p);
			size_t tagEnd = _s.find('>', _p);
			if (nameEnd == std::string::npos || tagEnd == std::string::npos) return false;
			n.name = _s.substr(_p, nameEnd - _p);
			bool empty = _s[tagEnd - 1] == '/';
			n.attributes = Trim(_s.substr(nameEnd, (empty ? tagEnd - 1 : tagEnd) - nameEnd));
			_p = tagEnd + 1;
			if (empty) return true;
			std::string text;
			while (_p < _s.size())
			{
				if (_s.compare(_p, 2, "</") == 0)
				{
					size_t e = _s.find('>', _p);
					if (e == std::string::npos) return false;
					_p = e + 1;
					if (n.kids.empty()) n.text = text;
					return true;
				}
				if (Skip("<!--", "-->")) continue;
				if (_s[_p] == '<')
				{
					Node kid;
					if (!ReadElement(kid)) return false;
					n.kids.push_back(kid);
					continue;
				}
				text += _s[_p++];
			}
			return false;
		}
	};

	void WriteNode(std::string& out, const Node& n, int depth)
	{
		std::string indent(depth * 2, ' ');
		out += indent + "<" + n.name + (n.attributes.empty() ? "" : " " + n.attributes);
		if (n.kids.empty() && n.text.empty())
		{
			out += " />\n";
		}
		else if (n.kids.empty())
		{
			out += ">" + n.text + "</" + n.name + ">\n";
		}
		else
		{
			out += ">\n";
			for (const Node& k : n.kids) WriteNode(out, k, depth + 1);
			out += indent + "</" + n.name + ">\n";
		}
	}

	bool ReadXml(const std::string& path, Node& root)
	{
		std::ifstream in(path, std::ios::binary);
		if (!in) return false;
		std::stringstream ss;
		ss << in.rdbuf();
		std::string s = ss.str();
		return XmlReader(s).ReadDocument(root);
	}

	bool WriteXml(const std::string& path, const Node& root)
	{
		std::string out = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
		WriteNode(out, root, 0);
		std::ofstream o(path, std::ios::binary | std::ios::trunc);
		o << out;
		return (bool)o;
	}

	Node* Kid(Node& n, const std::string& name)
	{
		for (Node& k : n.kids)
			if (k.name == name) return &k;
		return nullptr;
	}

	std::string KidText(const Node& n, const std::string& name)
	{
		for (const Node& k : n.kids)
			if (k.name == name) return Trim(k.text);
		return "";
	}

	// Calibration entries are all named Module and told apart by their Type.
	std::string Key(const Node& n, bool byType)
	{
		return (byType && n.name == "Module") ? "Module/" + KidText(n, "Type") : n.name;
	}

	void Merge(Node& active, const Node& update, bool byType, int depth)
	{
		for (const Node& k : update.kids)
		{
			std::string key = Key(k, byType);
			Node* found = nullptr;
			for (Node& a : active.kids)
				if (Key(a, byType) == key) { found = &a; break; }
			if (found == nullptr)
				active.kids.push_back(k);
			else if (depth == 0 && !k.kids.empty() && !found->kids.empty())
				Merge(*found, k, false, 1);
			else
				*found = k;
		}
	}

	bool FileExists(const std::string& path)
	{
		struct stat st;
		return stat(path.c_str(), &st) == 0 && S_ISREG(st.st_mode);
	}

	bool PlainName(const std::string& name)
	{
		return !name.empty() && name.find('/') == std::string::npos && name.find('\\') == std::string::npos && name != "." && name != "..";
	}

	// ---- the gauge ----
	int PidOf(const std::string& model)
	{
		if (model == "HPC40 Series") return 0x3000;
		if (model == "HPC50 Series") return 0x3002;
		return 0;
	}

	bool ReadGauge(const std::string& drive, Gauge& g)
	{
		Node device;
		if (!ReadXml(drive + "/GarvoNia/Device.xml", device) || device.name != "Device") return false;
		g.drive = drive;
		g.guid = KidText(device, "GUID");
		g.pid = PidOf(KidText(device, "Model"));
		return g.pid != 0;
	}

	std::vector<Gauge> ListGauges()
	{
		std::vector<Gauge> gauges;
		const char* env = getenv("PELDELIA_HPC_DRIVE");
		std::stringstream list(env ? env : "");
		std::string drive;
		while (std::getline(list, drive, ':'))
		{
			Gauge g;
			if (!drive.empty() && ReadGauge(drive, g)) gauges.push_back(g);
		}
		return gauges;
	}

	std::string DevicePath(const Gauge& g)
	{
		char ids[32];
		snprintf(ids, sizeof ids, "vid_1fa2&pid_%04x", g.pid);
		return std::string("\\\\?\\hid#") + ids + "#" + g.drive + "#" + kHidGuidText;
	}

	// The drive folder is carried in the device path between "&pid_xxxx#" and the last "#{".
	std::string DriveOf(const std::string& path)
	{
		size_t b = path.find("&pid_");
		size_t e = path.rfind("#{");
		if (b == std::string::npos || e == std::string::npos || b + 10 > e) return "";
		return path.substr(b + 10, e - b - 10);
	}

	int TakeFile(const std::string& activePath, const std::string& updatePath, bool byType)
	{
		Node active, update;
		if (!FileExists(updatePath) || !ReadXml(activePath, active)) return FileNotFound;
		if (!ReadXml(updatePath, update) || update.name != active.name) return BadArgument;
		Merge(active, update, byType, 0);
		if (!WriteXml(activePath, active)) return FileNotFound;
		unlink(updatePath.c_str());
		return None;
	}

	// The module file in RemoteModules whose Model ends in the position digit.
	std::string RemoteModuleFile(const std::string& folder, const std::string& position, const std::string& except)
	{
		DIR* dir = opendir(folder.c_str());
		if (dir == nullptr) return "";
		std::string found;
		while (dirent* e = readdir(dir))
		{
			std::string name = e->d_name;
			if (name == except || name.size() < 5 || name.compare(name.size() - 4, 4, ".xml") != 0) continue;
			Node module;
			if (!ReadXml(folder + "/" + name, module)) continue;
			std::string model = KidText(module, "Model");
			if (!model.empty() && position.size() == 1 && model.back() == position[0])
			{
				found = folder + "/" + name;
				break;
			}
		}
		closedir(dir);
		return found;
	}

	int UpdateRemoteModule(const std::string& drive, const std::string& payload)
	{
		size_t space = payload.rfind(' ');
		if (space == std::string::npos) return BadArgument;
		std::string name = payload.substr(0, space), position = payload.substr(space + 1);
		std::string folder = drive + "/GarvoNia/RemoteModules";
		if (!PlainName(name)) return BadArgument;
		std::string moduleFile = RemoteModuleFile(folder, position, name);
		if (moduleFile.empty()) return FileNotFound;
		return TakeFile(moduleFile, folder + "/" + name, false);
	}

	int UpgradeRemoteModule(const std::string& drive, const std::string& payload)
	{
		size_t space = payload.find(' ');
		if (space == std::string::npos) return BadArgument;
		std::string position = payload.substr(0, space), name = payload.substr(space + 1);
		std::string folder = drive + "/GarvoNia/RemoteModules";
		if (!PlainName(name) || !FileExists(folder + "/" + name)) return FileNotFound;
		std::string moduleFile = RemoteModuleFile(folder, position, name);
		Node module;
		if (moduleFile.empty() || !ReadXml(moduleFile, module)) return FileNotFound;
		std::string version = name;
		if (version.size() > 4 && version.compare(version.size() - 4, 4, ".bin") == 0) version.resize(version.size() - 4);
		size_t dot = version.find('.');
		if (dot == std::string::npos || dot + 1 >= version.size()) return BadArgument;
		version = version.substr(dot + 1);
		Node* fw = Kid(module, "FirmwareVersion");
		if (fw == nullptr)
		{
			module.kids.push_back(Node{"FirmwareVersion", "", "", {}});
			fw = &module.kids.back();
		}
		fw->text = version;
		return WriteXml(moduleFile, module) ? None : FileNotFound;
	}

	int SetClock(const std::string& drive, const std::string& payload)
	{
		struct tm t = {};
		const char* end = strptime(payload.c_str(), "%Y-%m-%dT%H:%M:%S", &t);
		if (end == nullptr || *end != '\0') return BadArgument;
		t.tm_isdst = -1;
		g_clockOffsets[drive] = mktime(&t) - time(nullptr);
		return None;
	}

	int CarryOut(const std::string& drive, int command, const std::string& payload, std::string& data)
	{
		Gauge g;
		switch (command)
		{
			case GetDeviceId:
				if (!ReadGauge(drive, g)) return FileNotFound;
				data = g.guid;
				return None;
			case SetTime:
				return SetClock(drive, payload);
			case UpdateActiveConfig:
				if (!PlainName(payload)) return BadArgument;
				return TakeFile(drive + "/GarvoNia/Settings/ActiveConfiguration.xml", drive + "/GarvoNia/Settings/" + payload, false);
			case UpdateUserCalData:
				if (!PlainName(payload)) return BadArgument;
				return TakeFile(drive + "/GarvoNia/User Calibration/UserCalibration.xml", drive + "/GarvoNia/User Calibration/" + payload, true);
			case UpdateRemoteModuleFile:
				return UpdateRemoteModule(drive, payload);
			case RemoteModuleFirmwareUpgrade:
				return UpgradeRemoteModule(drive, payload);
			default:
				return UnknownCommand;
		}
	}

	void Log(const std::string& drive, int command, const std::string& payload, int error)
	{
		const char* path = getenv("PELDELIA_HPC_LOG");
		if (path == nullptr || *path == '\0') return;
		std::ofstream o(path, std::ios::app);
		o << drive << '\t' << command << '\t' << payload << '\t' << (error == None ? std::string("ok") : "error " + std::to_string(error)) << '\n';
	}

	void PutInt32(unsigned char* p, int32_t v)
	{
		for (int i = 0; i < 4; i++) p[i] = (unsigned char)((uint32_t)v >> (8 * i));
	}

	// Layouts of the structures the imports pass (64-bit Linux).
	struct SP_DEVICE_INTERFACE_DATA
	{
		uint32_t cbSize;
		unsigned char InterfaceClassGuid[16];
		uint32_t Flags;
		intptr_t Reserved;
	};

	struct HIDD_ATTRIBUTES
	{
		int32_t Size;
		uint16_t VendorID;
		uint16_t ProductID;
		uint16_t VersionNumber;
	};

	struct HIDP_CAPS
	{
		uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
		uint16_t Reserved[17];
		uint16_t Counts[10];
	};

	struct DeviceInfoSet
	{
		std::vector<Gauge> gauges;
	};

	const int kPreparsedData = 0;
}

extern "C"
{
	// ---- hid.dll ----
	void HidD_GetHidGuid(unsigned char* guid)
	{
		memcpy(guid, kHidGuid, 16);
	}

	unsigned char HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES* attributes)
	{
		std::lock_guard<std::mutex> lock(g_lock);
		auto h = g_handles.find(handle);
		if (h == g_handles.end()) return 0;
		attributes->VendorID = 0x1FA2;
		attributes->ProductID = (uint16_t)h->second.pid;
		attributes->VersionNumber = 0x0100;
		return 1;
	}

	unsigned char HidD_GetPreparsedData(intptr_t handle, const void** preparsedData)
	{
		std::lock_guard<std::mutex> lock(g_lock);
		if (g_handles.find(handle) == g_handles.end()) return 0;
		*preparsedData = &kPreparsedData;
		return 1;
	}

	int32_t HidP_GetCaps(const void* preparsedData, HIDP_CAPS* caps)
	{
		if (preparsedData != &kPreparsedData) return (int32_t)0xC0110001;  // HIDP_STATUS_INVALID_PREPARSED_DATA
		memset(caps, 0, sizeof *caps);
		caps->Usage = 0x01;
		caps->UsagePage = 0xFF00;
		caps->InputReportByteLength = kReportLength;
		caps->OutputReportByteLength = kReportLength;
		return 0x00110000;  // HIDP_STATUS_SUCCESS
	}

	// ---- setupapi.dll ----
	intptr_t SetupDiGetClassDevs(const unsigned char* classGuid, const void* enumerator, const void* hwndParent, uint32_t flags)
	{
		if (memcmp(classGuid, kHidGuid, 16) != 0) return -1;
		return (intptr_t)new DeviceInfoSet{ListGauges()};
	}

	int32_t SetupDiEnumDeviceInterfaces(intptr_t deviceInfoSet, const void* deviceInfoData, const unsigned char* interfaceClassGuid, int32_t memberIndex, SP_DEVICE_INTERFACE_DATA* data)
	{
		auto set = (DeviceInfoSet*)deviceInfoSet;
		if (memberIndex < 0 || (size_t)memberIndex >= set->gauges.size())
		{
			errno = 259;  // ERROR_NO_MORE_ITEMS
			return 0;
		}
		memcpy(data->InterfaceClassGuid, interfaceClassGuid, 16);
		data->Flags = 1;  // SPINT_ACTIVE
		data->Reserved = memberIndex + 1;
		return 1;
	}

	// The detail structure is a 4-byte cbSize followed by the device path (UTF-8 here, as the
	// runtime reads it with Marshal.PtrToStringAuto on Unix).
	int32_t SetupDiGetDeviceInterfaceDetail(intptr_t deviceInfoSet, SP_DEVICE_INTERFACE_DATA* data, unsigned char* detail, int32_t detailSize, int32_t* requiredSize, void* deviceInfoData)
	{
		auto set = (DeviceInfoSet*)deviceInfoSet;
		size_t index = (size_t)data->Reserved - 1;
		if (index >= set->gauges.size())
		{
			errno = 87;  // ERROR_INVALID_PARAMETER
			return 0;
		}
		std::string path = DevicePath(set->gauges[index]);
		int32_t need = (int32_t)(4 + path.size() + 1);
		if (requiredSize != nullptr) *requiredSize = need;
		if (detail == nullptr || detailSize < need)
		{
			errno = 122;  // ERROR_INSUFFICIENT_BUFFER
			return 0;
		}
		memcpy(detail + 4, path.c_str(), path.size() + 1);
		return 1;
	}

	int32_t SetupDiDestroyDeviceInfoList(intptr_t deviceInfoSet)
	{
		delete (DeviceInfoSet*)deviceInfoSet;
		return 1;
	}

	// ---- kernel32.dll ----
	// The handle is a real descriptor (of /dev/null), because the runtime's SafeFileHandle closes it.
	intptr_t CreateFile(const char* fileName, uint32_t access, uint32_t share, const void* security, uint32_t disposition, uint32_t attributes, const void* templateFile)
	{
		Gauge g;
		std::string drive = DriveOf(fileName ? fileName : "");
		if (drive.empty() || !ReadGauge(drive, g))
		{
			errno = 2;  // ERROR_FILE_NOT_FOUND
			return -1;
		}
		int fd = open("/dev/null", O_RDWR | O_CLOEXEC);
		if (fd < 0) return -1;
		std::lock_guard<std::mutex> lock(g_lock);
		g_handles[fd] = Handle{drive, g.pid, {}};
		return fd;
	}

	int32_t WriteFile(intptr_t handle, const unsigned char* buffer, int32_t length, int32_t* written, void* overlapped)
	{
		std::lock_guard<std::mutex> lock(g_lock);
		auto h = g_handles.find(handle);
		if (h == g_handles.end() || length < 5)
		{
			errno = 6;  // ERROR_INVALID_HANDLE
			return 0;
		}
		int32_t command = (int32_t)(buffer[1] | buffer[2] << 8 | buffer[3] << 16 | (uint32_t)buffer[4] << 24);
		std::string payload;
		for (int i = 5; i < length && buffer[i] != 0; i++) payload += (char)buffer[i];

		std::string data;
		int error = CarryOut(h->second.drive, command, payload, data);
		Log(h->second.drive, command, payload, error);

		std::vector<unsigned char> reply(kReportLength, 0);
		PutInt32(&reply[1], command);
		PutInt32(&reply[5], error == None ? 1 : 0);
		PutInt32(&reply[9], error);
		memcpy(&reply[13], data.c_str(), std::min(data.size(), (size_t)kReportLength - 13));
		h->second.replies.push_back(reply);
		g_replyReady.notify_all();
		if (written != nullptr) *written = length;
		return 1;
	}

	// Blocks as a HID read does until a report is there; gives up after 10 s with no report.
	int32_t ReadFile(intptr_t handle, unsigned char* buffer, int32_t length, int32_t* read, void* overlapped)
	{
		std::unique_lock<std::mutex> lock(g_lock);
		memset(buffer, 0, length);
		bool ready = g_replyReady.wait_for(lock, std::chrono::seconds(10), [&] {
			auto h = g_handles.find(handle);
			return h == g_handles.end() || !h->second.replies.empty();
		});
		auto h = g_handles.find(handle);
		if (!ready || h == g_handles.end())
		{
			errno = ready ? 6 : 121;  // ERROR_INVALID_HANDLE, ERROR_SEM_TIMEOUT
			return 0;
		}
		std::vector<unsigned char> reply = h->second.replies.front();
		h->second.replies.pop_front();
		int32_t n = std::min(length, (int32_t)reply.size());
		memcpy(buffer, reply.data(), n);
		if (read != nullptr) *read = n;
		return 1;
	}
}
