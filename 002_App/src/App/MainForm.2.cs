/*
 * Scans the connected HID devices, keeps a cached entry for each one whose vendor ID matches, and
 * updates the form to show what it found. Each pass walks the device paths and opens each one to
 * read its attributes. It then matches each device against the shared `entries` list, adding new
 * entries or advancing their detection counters, and runs firmware checks, logging and error
 * reports when a counter reaches its trigger. A backward sweep then writes a recovery image to bad
 * devices that are still present and drops entries that were not seen. Finally the counts, colours
 * and update button are refreshed, marshalling through Invoke when called off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
namespace App {
	public partial class MainForm : Form {
		protected void ScanDevices(bool verify = true) {
			bool detectionStable, noDevice, allMatch;
			DeviceInfo info;
			DeviceSetup setup;
			Guid hidGuid;
			string[] paths;
			bool found;
			int j;
			SafeFileHandle handle = null;
			bool gotAttributes, known;
			int n;
			CacheEntry entry;
			ElementType report;
			SubTask firstTask, versionTask, bootTask;
			CacheEntry added;
			int v, w;
			CacheEntry current;
			FileCleaner loader = null;
			List<byte> data;
			bool rescan;
			// The pass-level counters and flags are re-read from configuration at the start of
			// every call, so values from an earlier pass are discarded before any device is
			// examined.
			scanning = ConfigReader.GetValue(3304) != 0;
			badCount = ConfigReader.GetValue(3308);
			foundCount = ConfigReader.GetValue(3312);
			detectionStable = (byte)ConfigReader.GetValue(3316) != 0;
			noDevice = (byte)ConfigReader.GetValue(3320) != 0;
			try {
				allMatch = (byte)ConfigReader.GetValue(3324) != 0;
				info = new DeviceInfo();
				setup = new DeviceSetup();
				// Present is overwritten on every cached entry before the device list is walked.
				// It is written again only for entries whose path matches a found device, and the
				// removal sweep at the end acts on entries whose Present is false.
				foreach (CacheEntry known0 in entries) {
					known0.Present = ConfigReader.GetValue(3328) != 0;
				}
				hidGuid = Guid.Empty;
				// The path array is sized from configuration and filled by FindDevices for the HID
				// interface class GUID fetched just before.
				paths = StringArrayFactory.CreateArray(ConfigReader.GetValue(3332));
				NativeDevice.GetHidGuid(ref hidGuid);
				found = setup.FindDevices(hidGuid, ref paths);
				if (found) {
					j = ConfigReader.GetValue(3336);
					// The do-while reads paths[j] before testing the bound, so the body runs once
					// even for an empty array; any exception that raises ends the pass in the
					// catch below. Null slots are skipped.
					do {
						if (paths[j] != null) {
							handle = NativeDevice.CreateFile(paths[j], (uint)ConfigReader.GetValue(3340), ConfigReader.GetValue(3344), IntPtr.Zero, ConfigReader.GetValue(3348), ConfigReader.GetValue(3352), IntPtr.Zero);
							if (!handle.IsInvalid) {
								// The HID attributes structure must carry its own size before the
								// query, or the attribute read is rejected.
								info.Attributes.Size = Marshal.SizeOf(info.Attributes);
								gotAttributes = NativeDevice.GetAttributes(handle, ref info.Attributes);
								// Only devices whose vendor ID equals ExpectedType go on to cache
								// matching; every other opened handle is just closed.
								if (gotAttributes && info.Attributes.VendorId == ExpectedType) {
									known = (byte)ConfigReader.GetValue(3356) != 0;
									for (n = ConfigReader.GetValue(3360); n < entries.Count; n += ConfigReader.GetValue(3672)) {
										entry = entries[n];
										if (StringEquality.AreEqual(entry.FilePath, paths[j])) {
											known = (byte)ConfigReader.GetValue(3364) != 0;
											entry.Present = ConfigReader.GetValue(3368) != 0;
											// DetectCount grows by one step per pass while it is
											// below a cap, so an entry that stays connected stops
											// counting once it reaches that cap.
											if (entry.DetectCount < ConfigReader.GetValue(3372)) {
												entry.DetectCount += ConfigReader.GetValue(3376);
											}
											if (info.Attributes.ProductId == BootloaderProductId) {
												// Work for an entry fires only on the pass where
												// DetectCount equals an offset plus its IndexID.
												// With offset k, the entry at IndexID 2 is handled
												// when its count reaches k + 2, so entries are
												// processed one per pass in index order rather than
												// all at once.
												if (entry.DetectCount == ConfigReader.GetValue(3380) + entry.IndexID) {
													entry.InBootMode = ConfigReader.GetValue(3384) != 0;
													entry.FirmwareVersion = Messages.Get(1245);
													entry.VersionBytes[ConfigReader.GetValue(3388)] = (byte)ConfigReader.GetValue(3392);
													entry.VersionBytes[ConfigReader.GetValue(3396)] = (byte)ConfigReader.GetValue(3400);
													entry.VersionBytes[ConfigReader.GetValue(3404)] = (byte)ConfigReader.GetValue(3408);
													entry.VersionBytes[ConfigReader.GetValue(3412)] = (byte)ConfigReader.GetValue(3416);
													// A bootloader device is marked bad with an error
													// message unless BootFlags reports verification; the
													// row then shows either the firmware version or that
													// error.
													if (!BootFlags.Verified) {
														entry.BadFirmware = ConfigReader.GetValue(3420) != 0;
														entry.LastError = Messages.Get(1258);
													}
													if (StringEquality.AreEqual(entry.LastError, string.Empty)) {
														SetDeviceRow(entry.FilePath, entry.FirmwareVersion, entry.IndexID, ConfigReader.GetValue(3424));
													} else {
														SetDeviceRow(entry.FilePath, entry.LastError, entry.IndexID, ConfigReader.GetValue(3428));
													}
												}
											}
											if (info.Attributes.ProductId != BootloaderProductId) {
												if (entry.DetectCount == ConfigReader.GetValue(3432) + entry.IndexID) {
													if (verify) {
														// BadFirmware comes from comparing VerifyFirmware's
														// outcome, as 1 or 0, with a configured value.
														// foundCount advances only on this branch; with
														// verify off, the flag is set straight from
														// configuration.
														entry.BadFirmware = (VerifyFirmware(ref entry) ? 1 : 0) == ConfigReader.GetValue(3436);
														foundCount += ConfigReader.GetValue(3440);
													} else {
														entry.BadFirmware = ConfigReader.GetValue(3444) != 0;
													}
													if (entry.BadFirmware) {
														// A bad unit produces one report carrying the raw
														// device data and three subtasks. The version
														// subtask copies the four firmware version bytes and
														// the boot subtask copies the four boot version
														// bytes. Only one of the two has its Result set,
														// depending on BadBootLoader.
														report = new ElementType(ConfigReader.GetValue(3448));
														report.Result = (TaskResult)ConfigReader.GetValue(3452);
														report.Data.AddRange(entry.RawData);
														firstTask = new SubTask();
														firstTask.TaskID = (TaskId)ConfigReader.GetValue(3456);
														firstTask.ProcessTime = ConfigReader.GetValue(3460);
														versionTask = new SubTask();
														versionTask.TaskID = (TaskId)ConfigReader.GetValue(3464);
														versionTask.ProcessTime = ConfigReader.GetValue(3468);
														versionTask.VersionBytes[ConfigReader.GetValue(3472)] = entry.VersionBytes[ConfigReader.GetValue(3476)];
														versionTask.VersionBytes[ConfigReader.GetValue(3480)] = entry.VersionBytes[ConfigReader.GetValue(3484)];
														versionTask.VersionBytes[ConfigReader.GetValue(3488)] = entry.VersionBytes[ConfigReader.GetValue(3492)];
														versionTask.VersionBytes[ConfigReader.GetValue(3496)] = entry.VersionBytes[ConfigReader.GetValue(3500)];
														if (!entry.BadBootLoader) {
															versionTask.Result = (TaskResult)ConfigReader.GetValue(3504);
														}
														bootTask = new SubTask();
														bootTask.TaskID = (TaskId)ConfigReader.GetValue(3508);
														bootTask.ProcessTime = ConfigReader.GetValue(3512);
														bootTask.VersionBytes[ConfigReader.GetValue(3516)] = entry.BootVersionBytes[ConfigReader.GetValue(3520)];
														bootTask.VersionBytes[ConfigReader.GetValue(3524)] = entry.BootVersionBytes[ConfigReader.GetValue(3528)];
														bootTask.VersionBytes[ConfigReader.GetValue(3532)] = entry.BootVersionBytes[ConfigReader.GetValue(3536)];
														bootTask.VersionBytes[ConfigReader.GetValue(3540)] = entry.BootVersionBytes[ConfigReader.GetValue(3544)];
														if (entry.BadBootLoader) {
															bootTask.Result = (TaskResult)ConfigReader.GetValue(3548);
														}
														report.LtlTasks.Add(firstTask);
														report.LtlTasks.Add(versionTask);
														report.LtlTasks.Add(bootTask);
														ErrorLogger.Write(report);
													}
													if (!entry.BadFirmware) {
														// A good unit gets one log line: with logging
														// enabled, the wording differs between boot mode and
														// normal mode. Normal mode also appends a hex dump
														// of the raw data. With logging disabled, the
														// boot-mode wording is used. A bad unit logs
														// LastError instead.
														if (logEnabled) {
															if (entry.InBootMode) {
																string[] line = StringArrayFactory.CreateArray(ConfigReader.GetValue(3552));
																line[ConfigReader.GetValue(3556)] = DateTime.Now.ToString(Messages.Get(785));
																line[ConfigReader.GetValue(3560)] = Messages.Get(1321);
																line[ConfigReader.GetValue(3564)] = nextIndex.ToString();
																line[ConfigReader.GetValue(3568)] = Messages.Get(1338);
																line[ConfigReader.GetValue(3572)] = entry.FirmwareVersion;
																line[ConfigReader.GetValue(3576)] = LogFolder;
																OutputLog.Append(StringArrayConcat.Concat(line));
															} else {
																string[] line = StringArrayFactory.CreateArray(ConfigReader.GetValue(3580));
																line[ConfigReader.GetValue(3584)] = DateTime.Now.ToString(Messages.Get(785));
																line[ConfigReader.GetValue(3588)] = Messages.Get(1321);
																line[ConfigReader.GetValue(3592)] = nextIndex.ToString();
																line[ConfigReader.GetValue(3596)] = Messages.Get(1385);
																line[ConfigReader.GetValue(3600)] = entry.FirmwareVersion;
																OutputLog.Append(StringArrayConcat.Concat(line));
																OutputLog.Append(StringConcatThree.Concat(Messages.Get(1426), ErrorLogger.ToHex(entry.RawData, ConfigReader.GetValue(3604) != 0), LogFolder));
															}
														} else {
															string[] line = StringArrayFactory.CreateArray(ConfigReader.GetValue(3608));
															line[ConfigReader.GetValue(3612)] = DateTime.Now.ToString(Messages.Get(785));
															line[ConfigReader.GetValue(3616)] = Messages.Get(1321);
															line[ConfigReader.GetValue(3620)] = nextIndex.ToString();
															line[ConfigReader.GetValue(3624)] = Messages.Get(1338);
															line[ConfigReader.GetValue(3628)] = entry.FirmwareVersion;
															line[ConfigReader.GetValue(3632)] = LogFolder;
															OutputLog.Append(StringArrayConcat.Concat(line));
														}
													} else {
														string[] line = StringArrayFactory.CreateArray(ConfigReader.GetValue(3636));
														line[ConfigReader.GetValue(3640)] = DateTime.Now.ToString(Messages.Get(785));
														line[ConfigReader.GetValue(3644)] = Messages.Get(1321);
														line[ConfigReader.GetValue(3648)] = nextIndex.ToString();
														line[ConfigReader.GetValue(3652)] = Messages.Get(1455);
														line[ConfigReader.GetValue(3656)] = entry.LastError;
														line[ConfigReader.GetValue(3660)] = LogFolder;
														OutputLog.Append(StringArrayConcat.Concat(line));
													}
													// The row text is the firmware version when
													// LastError is empty and the error otherwise, with a
													// different configured row state for each.
													if (StringEquality.AreEqual(entry.LastError, string.Empty)) {
														SetDeviceRow(entry.FilePath, entry.FirmwareVersion, entry.IndexID, ConfigReader.GetValue(3664));
													} else {
														SetDeviceRow(entry.FilePath, entry.LastError, entry.IndexID, ConfigReader.GetValue(3668));
													}
												}
											}
										}
									}
									// A path that matched no cached entry becomes a new entry only
									// while the list is below a configured size. When the list
									// length equals another configured value instead, noDevice is
									// set.
									if (!known) {
										if (entries.Count < ConfigReader.GetValue(3676)) {
											added = new CacheEntry();
											// Boot mode is taken from a masked test of the product
											// ID, and only the masked product ID is stored on the
											// entry.
											if ((info.Attributes.ProductId & ConfigReader.GetValue(3680)) > ConfigReader.GetValue(3684)) {
												added.InBootMode = ConfigReader.GetValue(3688) != 0;
											} else {
												added.InBootMode = ConfigReader.GetValue(3692) != 0;
											}
											added.ProductID = (ushort)(info.Attributes.ProductId & ConfigReader.GetValue(3696));
											added.FilePath = paths[j];
											added.IndexID = nextIndex;
											added.Present = ConfigReader.GetValue(3700) != 0;
											// A new bootloader device shifts the IndexID of every
											// existing entry and resets its DetectCount, then is
											// inserted at a fixed position. This restarts the
											// staggered handling for all entries; other devices
											// are simply appended.
											if (info.Attributes.ProductId == BootloaderProductId) {
												foreach (CacheEntry other in entries) {
													other.IndexID += ConfigReader.GetValue(3704);
													other.DetectCount = ConfigReader.GetValue(3708);
												}
												added.IndexID = ConfigReader.GetValue(3712);
												added.DetectCount = ConfigReader.GetValue(3716);
												entries.Insert(ConfigReader.GetValue(3720), added);
											} else {
												entries.Add(added);
											}
											// One log buffer is added alongside each new entry,
											// and nextIndex advances to give the next newcomer a
											// fresh IndexID.
											LogBuffers.Add(new StringBuilder());
											nextIndex += ConfigReader.GetValue(3724);
										} else if (entries.Count == ConfigReader.GetValue(3728)) {
											noDevice = (byte)ConfigReader.GetValue(3732) != 0;
										}
									}
									// allMatch is cleared if any cached entry has an unexpected
									// product ID, or whenever BootFlags is not verified. The check
									// repeats after each matching device.
									for (v = ConfigReader.GetValue(3736); v < entries.Count; v += ConfigReader.GetValue(3748)) {
										if (entries[v].ProductID != ExpectedProductId) {
											allMatch = (byte)ConfigReader.GetValue(3740) != 0;
										}
										if (!BootFlags.Verified) {
											allMatch = (byte)ConfigReader.GetValue(3744) != 0;
										}
									}
								}
							}
							// The handle is closed on every path that reached CreateFile,
							// including invalid handles and devices with another vendor ID.
							handle.Close();
						}
						j += ConfigReader.GetValue(3752);
					} while (j < (int)StringArrayLength.GetLength(paths));
				}
				// The sweep runs from the last entry down, so RemoveAt only shifts entries that
				// have already been visited.
				for (w = entries.Count; w > ConfigReader.GetValue(3816); w -= ConfigReader.GetValue(3812)) {
					current = entries[w - ConfigReader.GetValue(3756)];
					if (current.BadFirmware) {
						// Bad units still connected count toward badCount and get the recovery
						// file's bytes written to their device path. The loader is disposed each
						// time but stays referenced for the catch block.
						if (current.Present) {
							badCount += ConfigReader.GetValue(3760);
							loader = new FileCleaner();
							data = loader.LoadBytes(RecoveryFile);
							loader.WriteToDevice(data, current.FilePath);
							loader.Dispose();
						}
					}
					// detectionStable is cleared while any entry's DetectCount is still below the
					// entry count plus an offset. Because handling is staggered by IndexID, this
					// holds until every entry has had its turn.
					if (current.DetectCount < entries.Count + ConfigReader.GetValue(3764)) {
						detectionStable = (byte)ConfigReader.GetValue(3768) != 0;
					}
					// For an entry that was not seen, the row is cleared and a removal line is
					// logged with its good or bad state and version. The entry is then dropped and
					// hadFailure is set.
					if (!current.Present) {
						SetRowText(string.Empty, current.IndexID, ConfigReader.GetValue(3772));
						string[] line = StringArrayFactory.CreateArray(ConfigReader.GetValue(3776));
						line[ConfigReader.GetValue(3780)] = DateTime.Now.ToString(Messages.Get(785));
						line[ConfigReader.GetValue(3784)] = Messages.Get(1490);
						line[ConfigReader.GetValue(3788)] = current.BadFirmware ? Messages.Get(1532) : Messages.Get(1527);
						line[ConfigReader.GetValue(3792)] = Messages.Get(1547);
						line[ConfigReader.GetValue(3796)] = current.FirmwareVersion;
						line[ConfigReader.GetValue(3800)] = LogFolder;
						OutputLog.Append(StringArrayConcat.Concat(line));
						entries.RemoveAt(w - ConfigReader.GetValue(3804));
						hadFailure = ConfigReader.GetValue(3808) != 0;
					}
				}
				fileCount = entries.Count;
				// When called off the UI thread, every control change is marshalled through
				// Invoke. The direct branch sets the same state plus the bad-unit message.
				if (countBox.InvokeRequired) {
					countBox.Invoke(new MethodInvoker(ShowFileCount));
					if (noDevice) {
						countBox.Invoke(new MethodInvoker(delegate { countBox.BackColor = Color.LightSalmon; }));
					} else if (fileCount > ConfigReader.GetValue(3820)) {
						countBox.Invoke(new MethodInvoker(MarkFileCount));
					} else {
						countBox.Invoke(new MethodInvoker(ClearFileCountColor));
					}
					badBox.Invoke(new MethodInvoker(ShowBadCount));
					if (badCount > ConfigReader.GetValue(3824)) {
						badBox.Invoke(new MethodInvoker(SetBadBoxWarning));
						badBox.Invoke(new MethodInvoker(SetBadBoxVisibility));
						statusLabel.Invoke(new MethodInvoker(SetStatusLabelVisibility));
					} else {
						badBox.Invoke(new MethodInvoker(SetBadBoxOk));
						badBox.Invoke(new MethodInvoker(ResetBadBoxVisibility));
						statusLabel.Invoke(new MethodInvoker(ResetStatusLabelVisibility));
					}
					// The update button is made ready only when no unit is bad, some devices are
					// cached, no removal failure occurred, detection is stable, all product IDs
					// match, logging is on, and noDevice is not set. idleCount grows over
					// consecutive ready passes and is reset on any other pass.
					if (badCount == 0 && fileCount > ConfigReader.GetValue(3828) && !hadFailure && detectionStable && allMatch && logEnabled && !noDevice) {
						updateButton.Invoke(new MethodInvoker(SetUpdateReady));
						idleCount += ConfigReader.GetValue(3832);
					} else {
						updateButton.Invoke(new MethodInvoker(SetUpdateNotReady));
						idleCount = ConfigReader.GetValue(3836);
					}
				} else {
					countBox.Text = fileCount.ToString();
					if (noDevice) {
						countBox.BackColor = Color.LightSalmon;
					} else if (fileCount > ConfigReader.GetValue(3840)) {
						countBox.BackColor = Color.Lavender;
					} else {
						countBox.BackColor = SystemColors.Control;
					}
					badBox.Text = badCount.ToString();
					if (badCount > ConfigReader.GetValue(3844)) {
						badBox.BackColor = Color.LightSalmon;
						badBox.Visible = ConfigReader.GetValue(3848) != 0;
						statusLabel.Visible = ConfigReader.GetValue(3852) != 0;
						messageLabel.Text = Messages.Get(1568);
					} else {
						badBox.BackColor = Color.LightGreen;
						badBox.Visible = ConfigReader.GetValue(3856) != 0;
						statusLabel.Visible = ConfigReader.GetValue(3860) != 0;
					}
					if (badCount == 0 && fileCount > ConfigReader.GetValue(3864) && !hadFailure && detectionStable && allMatch && logEnabled && !noDevice) {
						updateButton.Enabled = ConfigReader.GetValue(3868) != 0;
						idleCount += ConfigReader.GetValue(3872);
					} else {
						updateButton.Enabled = ConfigReader.GetValue(3876) != 0;
						idleCount = ConfigReader.GetValue(3880);
					}
				}
				// If the configured rescan flag is set, the pass ends by starting another scan
				// through RunScan.
				rescan = (byte)ConfigReader.GetValue(3884) != 0;
				// The footer message is written only when already on the UI thread and logging is
				// enabled.
				if (!updateButton.InvokeRequired && logEnabled) {
					messageLabel.Text = StringConcatThree.Concat(Messages.Get(1635), Footer, Messages.Get(1678));
				}
				// After any removal has set hadFailure, scanning keeps the value it was given at
				// the start of the pass.
				if (!hadFailure) {
					scanning = ConfigReader.GetValue(3888) != 0;
				}
				if (rescan) {
					RunScan(null, null);
				}
			} catch {
				// A pass that fails part-way still releases the device handle and loader it holds.
				if (handle != null) {
					handle.Close();
				}
				if (loader != null) {
					loader.Dispose();
				}
			}
		}
	}
}
