/*
 * Declares four integer enumerations and no logic; RESULT and PROGRESS are public, while SYSERRS
 * and STATE carry no modifier and so are internal to the assembly.
 */
namespace RenreTor
{
	public enum RESULT
	{
		OK = 0,
		NO_REPLY = 1,
		BAD_REPLY = 2,
		OLD_BOOTLOADER = 3,
		GETATTR_FAILURE = 4,
		GETPCBA_FAILURE = 5,
		UNKNOWN_DEVICE = 6,
		NOT_REGISTERED = 7,
		DEVICE_BUSY = 8,
		FILE_LOAD_FAILED = 9,
		INVALID_FILE = 10,
		FILE_MODEL_MISMATCH = 11,
		NOT_IN_BOOTLOADER = 12,
		GET_BOOT_FAILURE = 13,
		GET_APP_FAILURE = 14,
		GET_DETAILS_FAILURE = 15,
		SET_BOOTMODE_FAIL = 16,
		SET_APPMODE_FAIL = 17,
		PROGRAMMING_FAILURE = 18,
		NO_FIRMWARE_FILE = 19,
		DEVICE_NOT_FOUND  = 20,
	};

	public enum PROGRESS
	{
		NONE = 0,
		BOOTMODE = 1,
		ERASING = 2,
		PROGRAMMING = 3,
		/// <summary>
		/// Value 4 is skipped, so from here each member's number equals the percentage in its name.
		/// </summary>
		PROGRESS_5 = 5,
		PROGRESS_10 = 10,
		PROGRESS_15 = 15,
		PROGRESS_20 = 20,
		PROGRESS_25 = 25,
		PROGRESS_30 = 30,
		PROGRESS_35 = 35,
		PROGRESS_40 = 40,
		PROGRESS_45 = 45,
		PROGRESS_50 = 50,
		PROGRESS_55 = 55,
		PROGRESS_60 = 60,
		PROGRESS_65 = 65,
		PROGRESS_70 = 70,
		PROGRESS_75 = 75,
		PROGRESS_80 = 80,
		PROGRESS_85 = 85,
		PROGRESS_90 = 90,
		PROGRESS_95 = 95,
		UPDATED = 100,
		/// <summary>
		/// FAILURE takes 101, just above UPDATED at 100, so it never collides with a percentage
		/// value.
		/// </summary>
		FAILURE = 101,
	};

	enum SYSERRS
	{
		NO_ERROR = 0,
		UNKNOWN_SYSCMD = 1,
		PCBA_MISMATCH = 15
	}

	enum STATE
	{
		NONE = 0,
		BOOTMODE = 1,
		PROGRAM = 2,
		WAITING = 3,
	};
}
