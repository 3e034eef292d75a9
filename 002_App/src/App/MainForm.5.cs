/*
 * Takes one entry index and drives that device through a fixed run of bootloader exchanges: enter,
 * key check, unlock, a block-by-block transfer of Names, verify and reset. Each stage sends
 * through one FileCleaner to the entry's FilePath and then runs the same retry loop, where the
 * counter's start, steps, resend point, sleep, give-up value, bound and status-byte offset all
 * come from ConfigReader. A stage that gives up raises BootStage, writes a status line for the
 * device row and returns, so later stages never run. Stages that finish append timestamped lines
 * to the entry's LogBuffers slot. The method also reads or writes the form's shared Entries,
 * BootStage, UseFastMode and AutoStart.
 */
using System.Threading;
using System.Text;
using ErrorCode = RenreTor.RESULT;

namespace App
{
    public partial class MainForm
    {
        /// <summary>
        /// state carries one index that is used for both Entries and LogBuffers, so the two
        /// collections must line up by position. Nothing is returned. The outcome shows only
        /// through ShowStatus, the log buffer, BootStage and Entries[index].Programmed.
        /// </summary>
        protected void ProgramDevice(object state)
        {
            // Created outside the try so that the finally block can dispose it on every exit. The
            // same instance serves every stage against the same FilePath.
            FileCleaner loader = new FileCleaner();
            // Starts at -1 so the catch block can tell whether the failure came before the id was
            // read. Only a non-negative id gets a status line in the device row.
            int deviceId = -1;
            try
            {
                int index = IntUnbox.ToInt(state);
                int retry = ConfigReader.GetInt(0x1368);
                deviceId = Entries[index].IndexID;
                CacheEntry entry = Entries[index];
                // The verification result becomes 0 or 1 and is compared with a configured value,
                // and BadFirmware is true when they match. For example, a true result (1) against
                // a configured 1 gives true, and against a configured 0 gives false.
                entry.BadFirmware = (VerifyFirmware(ref entry) ? 0x1 : 0x0) == ConfigReader.GetInt(0x136C);
                entry.Programmed = ConfigReader.GetInt(0x1370) != 0x0;
                retry = ConfigReader.GetInt(0x1374);
                // Enter stage. The first send happens before the loop, so inside the loop a new
                // command goes out only when retry lands exactly on the configured resend value.
                byte[] response = loader.SendCommand(loader.BuildEnterCommand(ConfigReader.GetInt(0x1378) != 0x0), Entries[index].FilePath);
                // The bound is read from ConfigReader on every check. A pass that does not resend
                // inspects the same reply again, so failed attempts only move the counter until it
                // reaches the resend point or the give-up value.
                while (retry < ConfigReader.GetInt(0x13F0))
                {
                    if (retry == ConfigReader.GetInt(0x137C))
                    {
                        // The pause before a resend is configured, and it blocks the thread
                        // running this method.
                        Thread.Sleep(ConfigReader.GetInt(0x1380));
                        response = loader.SendCommand(loader.BuildEnterCommand(ConfigReader.GetInt(0x1384) != 0x0), Entries[index].FilePath);
                    }
                    // Null, empty and too-short replies each add their own configured step and
                    // continue. A stage gives up only when retry equals the give-up value exactly,
                    // so the steps must land on it. If they do not, the loop can leave by its
                    // bound while still holding a failed reply.
                    if (response == null)
                    {
                        retry += ConfigReader.GetInt(0x1388);
                        if (retry != ConfigReader.GetInt(0x138C))
                        {
                            continue;
                        }
                        // Interlocked keeps the increment atomic when other threads touch
                        // BootStage as well. The status names the device, and UseFastMode is set
                        // from config before returning.
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatThree.Concat(Messages.GetString(0x46B), deviceId.ToString(), Messages.GetString(0x763)), deviceId, ConfigReader.GetInt(0x1390));
                        UseFastMode = ConfigReader.GetInt(0x1394) != 0x0;
                        return;
                    }
                    // The empty check comes before the minimum-length check. Both come before the
                    // status byte is indexed, so the configured minimum must exceed the status
                    // offset for that read to stay inside the reply.
                    if (ByteArrayLength.GetLength(response) == 0x0)
                    {
                        retry += ConfigReader.GetInt(0x1398);
                        if (retry != ConfigReader.GetInt(0x139C))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatThree.Concat(Messages.GetString(0x46B), deviceId.ToString(), Messages.GetString(0x763)), deviceId, ConfigReader.GetInt(0x13A0));
                        UseFastMode = ConfigReader.GetInt(0x13A4) != 0x0;
                        return;
                    }
                    // A short reply gets its own message text, which lets the status tell a
                    // truncated reply apart from a missing one.
                    if (ByteArrayLength.GetLength(response) < ConfigReader.GetInt(0x13A8))
                    {
                        retry += ConfigReader.GetInt(0x13AC);
                        if (retry != ConfigReader.GetInt(0x13B0))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatThree.Concat(Messages.GetString(0x46B), deviceId.ToString(), Messages.GetString(0x7A4)), deviceId, ConfigReader.GetInt(0x13B4));
                        UseFastMode = ConfigReader.GetInt(0x13B8) != 0x0;
                        return;
                    }
                    // A zero status byte means the stage succeeded. retry is set to a configured
                    // value, and the loop ends only if that value is at or past the bound.
                    if (response[ConfigReader.GetInt(0x13BC)] == 0)
                    {
                        retry = ConfigReader.GetInt(0x13C0);
                    }
                    else
                    {
                        // A non-zero status counts as a failed attempt. At the give-up value the
                        // byte is cast to RESULT so that the status shows the enum name, or the
                        // bare number if the enum has no member with that value.
                        retry += ConfigReader.GetInt(0x13C4);
                        if (retry == ConfigReader.GetInt(0x13C8))
                        {
                            Interlocked.Increment(ref BootStage);
                            // Both the array length and each slot position come from ConfigReader,
                            // so the positions must be distinct and inside that length for the
                            // message to join without gaps or an index error.
                            string[] parts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x13CC));
                            parts[ConfigReader.GetInt(0x13D0)] = Messages.GetString(0x46B);
                            parts[ConfigReader.GetInt(0x13D4)] = deviceId.ToString();
                            parts[ConfigReader.GetInt(0x13D8)] = Messages.GetString(0x7E7);
                            parts[ConfigReader.GetInt(0x13DC)] = ((ErrorCode)response[ConfigReader.GetInt(0x13E0)]).ToString();
                            parts[ConfigReader.GetInt(0x13E4)] = Messages.GetString(0x806);
                            ShowStatus(StringArrayConcat.Concat(parts), deviceId, ConfigReader.GetInt(0x13E8));
                            UseFastMode = ConfigReader.GetInt(0x13EC) != 0x0;
                            return;
                        }
                    }
                }
                // The key is cut from the last reply the enter loop held, at a configured offset
                // and length. This relies on the loop having ended through the success branch with
                // a reply long enough for the slice.
                byte[] keyBytes = ArraySlicer.Slice<byte>(response, ConfigReader.GetInt(0x13F4), ConfigReader.GetInt(0x13F8));
                // The slice goes through ErrorLogger.Reverse before ErrorLogger.ToUInt32, so the
                // number is built from the bytes in the opposite order to how they arrived. It is
                // stored on the entry because every later log line prints it.
                uint firmwareKey = ErrorLogger.ToUInt32(ErrorLogger.Reverse(keyBytes));
                Entries[index].FirmwareKey = firmwareKey;
                // Any key other than BootFlags.ExpectedKey ends the run before anything is
                // unlocked or written. The status prints the key using a format string taken from
                // Messages.
                if (firmwareKey != BootFlags.ExpectedKey)
                {
                    Interlocked.Increment(ref BootStage);
                    ShowStatus(StringConcatFour.Concat(Messages.GetString(0x46B), deviceId.ToString(), Messages.GetString(0xC77), firmwareKey.ToString(Messages.GetString(0xBE7))), deviceId, ConfigReader.GetInt(0x13FC));
                    UseFastMode = ConfigReader.GetInt(0x1400) != 0x0;
                    return;
                }
                // Key stage. keyBytes from the enter reply is sent back inside BuildKeyCommand,
                // with the same retry pattern as before. From here on, statuses start with Footer
                // instead of the device id.
                retry = ConfigReader.GetInt(0x1420);
                response = loader.SendCommand(loader.BuildKeyCommand(keyBytes), Entries[index].FilePath);
                while (retry < ConfigReader.GetInt(0x1480))
                {
                    if (retry == ConfigReader.GetInt(0x1424))
                    {
                        Thread.Sleep(ConfigReader.GetInt(0x1428));
                        response = loader.SendCommand(loader.BuildKeyCommand(keyBytes), Entries[index].FilePath);
                    }
                    if (response == null)
                    {
                        retry += ConfigReader.GetInt(0x142C);
                        if (retry != ConfigReader.GetInt(0x1430))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xCDA)), deviceId, ConfigReader.GetInt(0x1434));
                        UseFastMode = ConfigReader.GetInt(0x1438) != 0x0;
                        return;
                    }
                    if (ByteArrayLength.GetLength(response) == 0x0)
                    {
                        retry += ConfigReader.GetInt(0x143C);
                        if (retry != ConfigReader.GetInt(0x1440))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xCDA)), deviceId, ConfigReader.GetInt(0x1444));
                        UseFastMode = ConfigReader.GetInt(0x1448) != 0x0;
                        return;
                    }
                    if (ByteArrayLength.GetLength(response) < ConfigReader.GetInt(0x144C))
                    {
                        retry += ConfigReader.GetInt(0x1450);
                        if (retry != ConfigReader.GetInt(0x1454))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xD13)), deviceId, ConfigReader.GetInt(0x1458));
                        UseFastMode = ConfigReader.GetInt(0x145C) != 0x0;
                        return;
                    }
                    // Unlike the enter stage, success here also writes a status line before the
                    // counter is reset.
                    if (response[ConfigReader.GetInt(0x1460)] == 0)
                    {
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xD4E)), deviceId, ConfigReader.GetInt(0x1464));
                        retry = ConfigReader.GetInt(0x1468);
                    }
                    else
                    {
                        retry += ConfigReader.GetInt(0x146C);
                        if (retry == ConfigReader.GetInt(0x1470))
                        {
                            Interlocked.Increment(ref BootStage);
                            ShowStatus(StringConcatFour.Concat(Footer, Messages.GetString(0x7E7), ((ErrorCode)response[ConfigReader.GetInt(0x1474)]).ToString(), Messages.GetString(0xD85)), deviceId, ConfigReader.GetInt(0x1478));
                            UseFastMode = ConfigReader.GetInt(0x147C) != 0x0;
                            return;
                        }
                    }
                }
                // Each finished stage appends two lines to this entry's buffer. The first holds
                // the timestamp, device id and firmware version. The second holds the key, a
                // message for the stage and LogFolder. Later stages repeat this with only the
                // stage message changed.
                string[] logParts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x1484));
                logParts[ConfigReader.GetInt(0x1488)] = System.DateTime.Now.ToString(Messages.GetString(0x311));
                logParts[ConfigReader.GetInt(0x148C)] = Messages.GetString(0x529);
                logParts[ConfigReader.GetInt(0x1490)] = deviceId.ToString();
                logParts[ConfigReader.GetInt(0x1494)] = Messages.GetString(0xB9A);
                logParts[ConfigReader.GetInt(0x1498)] = Entries[index].FirmwareVersion;
                LogBuffers[index].Append(StringArrayConcat.Concat(logParts));
                LogBuffers[index].Append(StringConcatFour.Concat(Messages.GetString(0xBB1), Entries[index].FirmwareKey.ToString(Messages.GetString(0xBE7)), Messages.GetString(0xD98), LogFolder));
                retry = ConfigReader.GetInt(0x149C);
                // Unlock stage. BootFlags.UnlockCommand goes out as is through SendRawCommand,
                // with no builder call, and the retry loop is the same shape as the key stage.
                response = loader.SendRawCommand(BootFlags.UnlockCommand, Entries[index].FilePath);
                while (retry < ConfigReader.GetInt(0x1514))
                {
                    if (retry == ConfigReader.GetInt(0x14A0))
                    {
                        Thread.Sleep(ConfigReader.GetInt(0x14A4));
                        response = loader.SendRawCommand(BootFlags.UnlockCommand, Entries[index].FilePath);
                    }
                    if (response == null)
                    {
                        retry += ConfigReader.GetInt(0x14A8);
                        if (retry != ConfigReader.GetInt(0x14AC))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xDAD)), deviceId, ConfigReader.GetInt(0x14B0));
                        UseFastMode = ConfigReader.GetInt(0x14B4) != 0x0;
                        return;
                    }
                    if (ByteArrayLength.GetLength(response) == 0x0)
                    {
                        retry += ConfigReader.GetInt(0x14B8);
                        if (retry != ConfigReader.GetInt(0x14BC))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xDAD)), deviceId, ConfigReader.GetInt(0x14C0));
                        UseFastMode = ConfigReader.GetInt(0x14C4) != 0x0;
                        return;
                    }
                    if (ByteArrayLength.GetLength(response) < ConfigReader.GetInt(0x14C8))
                    {
                        retry += ConfigReader.GetInt(0x14CC);
                        if (retry != ConfigReader.GetInt(0x14D0))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xDE8)), deviceId, ConfigReader.GetInt(0x14D4));
                        UseFastMode = ConfigReader.GetInt(0x14D8) != 0x0;
                        return;
                    }
                    // On success the device row gets a confirmation status before retry is reset.
                    if (response[ConfigReader.GetInt(0x14DC)] == 0)
                    {
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xE25)), deviceId, ConfigReader.GetInt(0x14E0));
                        retry = ConfigReader.GetInt(0x14E4);
                    }
                    else
                    {
                        retry += ConfigReader.GetInt(0x14E8);
                        if (retry == ConfigReader.GetInt(0x14EC))
                        {
                            Interlocked.Increment(ref BootStage);
                            string[] parts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x14F0));
                            parts[ConfigReader.GetInt(0x14F4)] = Messages.GetString(0x46B);
                            parts[ConfigReader.GetInt(0x14F8)] = deviceId.ToString();
                            parts[ConfigReader.GetInt(0x14FC)] = Messages.GetString(0x7E7);
                            parts[ConfigReader.GetInt(0x1500)] = ((ErrorCode)response[ConfigReader.GetInt(0x1504)]).ToString();
                            parts[ConfigReader.GetInt(0x1508)] = Messages.GetString(0xE54);
                            ShowStatus(StringArrayConcat.Concat(parts), deviceId, ConfigReader.GetInt(0x150C));
                            UseFastMode = ConfigReader.GetInt(0x1510) != 0x0;
                            return;
                        }
                    }
                }
                // The same two log lines as after the key stage, carrying the unlock stage's
                // message.
                logParts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x1518));
                logParts[ConfigReader.GetInt(0x151C)] = System.DateTime.Now.ToString(Messages.GetString(0x311));
                logParts[ConfigReader.GetInt(0x1520)] = Messages.GetString(0x529);
                logParts[ConfigReader.GetInt(0x1524)] = deviceId.ToString();
                logParts[ConfigReader.GetInt(0x1528)] = Messages.GetString(0xB9A);
                logParts[ConfigReader.GetInt(0x152C)] = Entries[index].FirmwareVersion;
                LogBuffers[index].Append(StringArrayConcat.Concat(logParts));
                LogBuffers[index].Append(StringConcatFour.Concat(Messages.GetString(0xBB1), Entries[index].FirmwareKey.ToString(Messages.GetString(0xBE7)), Messages.GetString(0xE69), LogFolder));
                // Transfer stage. block runs from a configured start up to Names.Count inclusive,
                // and each name is fetched at block minus a configured offset. Start and offset
                // together must keep that index between 0 and Names.Count - 1. For example, start
                // 1 with offset 1 visits indexes 0 to Count - 1.
                for (int block = ConfigReader.GetInt(0x1530); block <= Names.Count; block += ConfigReader.GetInt(0x15F4))
                {
                    // The counter is reset for every block, so each block gets the full allowance
                    // of attempts.
                    retry = ConfigReader.GetInt(0x1534);
                    response = loader.SendBlock(Names[block - ConfigReader.GetInt(0x1538)], Entries[index].FilePath, ConfigReader.GetInt(0x153C) != 0x0);
                    while (retry < ConfigReader.GetInt(0x15CC))
                    {
                        if (retry == ConfigReader.GetInt(0x1540))
                        {
                            Thread.Sleep(ConfigReader.GetInt(0x1544));
                            response = loader.SendBlock(Names[block - ConfigReader.GetInt(0x1548)], Entries[index].FilePath, ConfigReader.GetInt(0x154C) != 0x0);
                        }
                        // Failures in this stage also call SetDeviceBusy with a configured flag
                        // before returning, which the other stages do not. Their status names the
                        // block number, so the row shows where the transfer stopped.
                        if (response == null)
                        {
                            retry += ConfigReader.GetInt(0x1550);
                            if (retry != ConfigReader.GetInt(0x1554))
                            {
                                continue;
                            }
                            Interlocked.Increment(ref BootStage);
                            ShowStatus(StringConcatFour.Concat(Footer, Messages.GetString(0xE7A), block.ToString(), Messages.GetString(0xCD7)), deviceId, ConfigReader.GetInt(0x1558));
                            UseFastMode = ConfigReader.GetInt(0x155C) != 0x0;
                            SetDeviceBusy(deviceId, ConfigReader.GetInt(0x1560) != 0x0);
                            return;
                        }
                        if (ByteArrayLength.GetLength(response) == 0x0)
                        {
                            retry += ConfigReader.GetInt(0x1564);
                            if (retry != ConfigReader.GetInt(0x1568))
                            {
                                continue;
                            }
                            Interlocked.Increment(ref BootStage);
                            ShowStatus(StringConcatFour.Concat(Footer, Messages.GetString(0xE7A), block.ToString(), Messages.GetString(0xCD7)), deviceId, ConfigReader.GetInt(0x156C));
                            UseFastMode = ConfigReader.GetInt(0x1570) != 0x0;
                            SetDeviceBusy(deviceId, ConfigReader.GetInt(0x1574) != 0x0);
                            return;
                        }
                        if (ByteArrayLength.GetLength(response) < ConfigReader.GetInt(0x1578))
                        {
                            retry += ConfigReader.GetInt(0x157C);
                            if (retry != ConfigReader.GetInt(0x1580))
                            {
                                continue;
                            }
                            Interlocked.Increment(ref BootStage);
                            ShowStatus(StringConcatFour.Concat(Footer, Messages.GetString(0xEB3), block.ToString(), Messages.GetString(0xCD7)), deviceId, ConfigReader.GetInt(0x1584));
                            UseFastMode = ConfigReader.GetInt(0x1588) != 0x0;
                            SetDeviceBusy(deviceId, ConfigReader.GetInt(0x158C) != 0x0);
                            return;
                        }
                        // A zero status lets the loop end and the for statement move on to the
                        // next block.
                        if (response[ConfigReader.GetInt(0x1590)] == 0)
                        {
                            retry = ConfigReader.GetInt(0x1594);
                        }
                        else
                        {
                            retry += ConfigReader.GetInt(0x1598);
                            if (retry == ConfigReader.GetInt(0x159C))
                            {
                                Interlocked.Increment(ref BootStage);
                                string[] parts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x15A0));
                                parts[ConfigReader.GetInt(0x15A4)] = Footer;
                                parts[ConfigReader.GetInt(0x15A8)] = Messages.GetString(0x7E7);
                                parts[ConfigReader.GetInt(0x15AC)] = ((ErrorCode)response[ConfigReader.GetInt(0x15B0)]).ToString();
                                parts[ConfigReader.GetInt(0x15B4)] = Messages.GetString(0xEEE);
                                parts[ConfigReader.GetInt(0x15B8)] = block.ToString();
                                parts[ConfigReader.GetInt(0x15BC)] = Messages.GetString(0xCD7);
                                ShowStatus(StringArrayConcat.Concat(parts), deviceId, ConfigReader.GetInt(0x15C0));
                                UseFastMode = ConfigReader.GetInt(0x15C4) != 0x0;
                                SetDeviceBusy(deviceId, ConfigReader.GetInt(0x15C8) != 0x0);
                                return;
                            }
                        }
                    }
                    // Progress is shown every configured number of blocks, and block 0 is left out
                    // because 0 is a multiple of any step. A step of zero would make the modulo
                    // throw, which ends in the catch block.
                    if (block % ConfigReader.GetInt(0x15D0) == 0 && block != 0)
                    {
                        // At one configured block number the busy flag is set again, partway
                        // through the transfer.
                        if (block == ConfigReader.GetInt(0x15D4))
                        {
                            SetDeviceBusy(deviceId, ConfigReader.GetInt(0x15D8) != 0x0);
                        }
                        // Multiplying before dividing keeps precision under integer division. With
                        // a factor of 7, block 3 and 8 names, 21 / 8 gives 2, whereas dividing
                        // first would give 0.
                        int percent = ConfigReader.GetInt(0x15DC) * block / Names.Count;
                        // Exactly one of the two caps applies, depending on
                        // BootFlags.LimitedProgress. Each has its own threshold and replacement
                        // value.
                        if (percent > ConfigReader.GetInt(0x15E0) && BootFlags.LimitedProgress)
                        {
                            percent = ConfigReader.GetInt(0x15E4);
                        }
                        if (percent > ConfigReader.GetInt(0x15E8) && !BootFlags.LimitedProgress)
                        {
                            percent = ConfigReader.GetInt(0x15EC);
                        }
                        string text = StringConcatFour.Concat(Footer, Messages.GetString(0xF01), percent.ToString(), Messages.GetString(0xF2A));
                        ShowStatus(text, deviceId, ConfigReader.GetInt(0x15F0));
                        // The same text goes to the status column and, together with the number,
                        // to UpdateProgress.
                        UpdateProgress(text, percent, deviceId);
                    }
                }
                // Runs only after every block has been acknowledged, and sets the busy flag from
                // config before the transfer stage's log lines are written.
                SetDeviceBusy(deviceId, ConfigReader.GetInt(0x15F8) != 0x0);
                logParts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x15FC));
                logParts[ConfigReader.GetInt(0x1600)] = System.DateTime.Now.ToString(Messages.GetString(0x311));
                logParts[ConfigReader.GetInt(0x1604)] = Messages.GetString(0x529);
                logParts[ConfigReader.GetInt(0x1608)] = deviceId.ToString();
                logParts[ConfigReader.GetInt(0x160C)] = Messages.GetString(0xB9A);
                logParts[ConfigReader.GetInt(0x1610)] = Entries[index].FirmwareVersion;
                LogBuffers[index].Append(StringArrayConcat.Concat(logParts));
                LogBuffers[index].Append(StringConcatFour.Concat(Messages.GetString(0xBB1), Entries[index].FirmwareKey.ToString(Messages.GetString(0xBE7)), Messages.GetString(0xF2D), LogFolder));
                retry = ConfigReader.GetInt(0x1614);
                // Verify stage. BuildVerifyCommand takes no arguments and follows the key stage's
                // retry pattern, including a status line on success.
                response = loader.SendCommand(loader.BuildVerifyCommand(), Entries[index].FilePath);
                while (retry < ConfigReader.GetInt(0x1674))
                {
                    if (retry == ConfigReader.GetInt(0x1618))
                    {
                        Thread.Sleep(ConfigReader.GetInt(0x161C));
                        response = loader.SendCommand(loader.BuildVerifyCommand(), Entries[index].FilePath);
                    }
                    if (response == null)
                    {
                        retry += ConfigReader.GetInt(0x1620);
                        if (retry != ConfigReader.GetInt(0x1624))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xF46)), deviceId, ConfigReader.GetInt(0x1628));
                        UseFastMode = ConfigReader.GetInt(0x162C) != 0x0;
                        return;
                    }
                    if (ByteArrayLength.GetLength(response) == 0x0)
                    {
                        retry += ConfigReader.GetInt(0x1630);
                        if (retry != ConfigReader.GetInt(0x1634))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xF46)), deviceId, ConfigReader.GetInt(0x1638));
                        UseFastMode = ConfigReader.GetInt(0x163C) != 0x0;
                        return;
                    }
                    if (ByteArrayLength.GetLength(response) < ConfigReader.GetInt(0x1640))
                    {
                        retry += ConfigReader.GetInt(0x1644);
                        if (retry != ConfigReader.GetInt(0x1648))
                        {
                            continue;
                        }
                        Interlocked.Increment(ref BootStage);
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xF7F)), deviceId, ConfigReader.GetInt(0x164C));
                        UseFastMode = ConfigReader.GetInt(0x1650) != 0x0;
                        return;
                    }
                    if (response[ConfigReader.GetInt(0x1654)] == 0)
                    {
                        ShowStatus(StringConcatenation.Concat(Footer, Messages.GetString(0xFBA)), deviceId, ConfigReader.GetInt(0x1658));
                        retry = ConfigReader.GetInt(0x165C);
                    }
                    else
                    {
                        retry += ConfigReader.GetInt(0x1660);
                        if (retry == ConfigReader.GetInt(0x1664))
                        {
                            Interlocked.Increment(ref BootStage);
                            ShowStatus(StringConcatFour.Concat(Footer, Messages.GetString(0x7E7), ((ErrorCode)response[ConfigReader.GetInt(0x1668)]).ToString(), Messages.GetString(0xFFD)), deviceId, ConfigReader.GetInt(0x166C));
                            UseFastMode = ConfigReader.GetInt(0x1670) != 0x0;
                            return;
                        }
                    }
                }
                logParts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x1678));
                logParts[ConfigReader.GetInt(0x167C)] = System.DateTime.Now.ToString(Messages.GetString(0x311));
                logParts[ConfigReader.GetInt(0x1680)] = Messages.GetString(0x529);
                logParts[ConfigReader.GetInt(0x1684)] = deviceId.ToString();
                logParts[ConfigReader.GetInt(0x1688)] = Messages.GetString(0xB9A);
                logParts[ConfigReader.GetInt(0x168C)] = Entries[index].FirmwareVersion;
                LogBuffers[index].Append(StringArrayConcat.Concat(logParts));
                LogBuffers[index].Append(StringConcatFour.Concat(Messages.GetString(0xBB1), Entries[index].FirmwareKey.ToString(Messages.GetString(0xBE7)), Messages.GetString(0x1010), LogFolder));
                // The row is addressed by device id and reuses the message from the verify success
                // status.
                ShowStatus(StringConcatThree.Concat(Messages.GetString(0x46B), deviceId.ToString(), Messages.GetString(0xFBA)), deviceId, ConfigReader.GetInt(0x1690));
                retry = ConfigReader.GetInt(0x1698);
                // Reset stage. There is no pause before a resend, and the checks are reversed: a
                // null or empty reply sets AutoStart and retry from config and ends the stage. Any
                // non-empty reply counts as a failed attempt.
                response = loader.SendCommand(loader.BuildResetCommand(), Entries[index].FilePath);
                while (retry < ConfigReader.GetInt(0x16BC))
                {
                    if (retry == ConfigReader.GetInt(0x169C))
                    {
                        response = loader.SendCommand(loader.BuildResetCommand(), Entries[index].FilePath);
                    }
                    if (response == null)
                    {
                        AutoStart = ConfigReader.GetInt(0x16A0) != 0x0;
                        retry = ConfigReader.GetInt(0x16A4);
                    }
                    else if (ByteArrayLength.GetLength(response) == 0x0)
                    {
                        AutoStart = ConfigReader.GetInt(0x16A8) != 0x0;
                        retry = ConfigReader.GetInt(0x16AC);
                    }
                    else
                    {
                        retry += ConfigReader.GetInt(0x16B0);
                        // Giving up on reset raises BootStage and shows a status, but it leaves
                        // UseFastMode and the busy flag as they were.
                        if (retry == ConfigReader.GetInt(0x16B4))
                        {
                            Interlocked.Increment(ref BootStage);
                            ShowStatus(StringConcatThree.Concat(Messages.GetString(0x46B), deviceId.ToString(), Messages.GetString(0x1025)), deviceId, ConfigReader.GetInt(0x16B8));
                            return;
                        }
                    }
                }
                // Only a run that clears every stage reaches here. It marks the entry programmed,
                // raises BootStage once for the success and appends the closing log lines.
                Entries[index].Programmed = ConfigReader.GetInt(0x16C0) != 0x0;
                Interlocked.Increment(ref BootStage);
                logParts = StringArrayFactory.CreateArray(ConfigReader.GetInt(0x16C4));
                logParts[ConfigReader.GetInt(0x16C8)] = System.DateTime.Now.ToString(Messages.GetString(0x311));
                logParts[ConfigReader.GetInt(0x16CC)] = Messages.GetString(0x529);
                logParts[ConfigReader.GetInt(0x16D0)] = deviceId.ToString();
                logParts[ConfigReader.GetInt(0x16D4)] = Messages.GetString(0xB9A);
                logParts[ConfigReader.GetInt(0x16D8)] = Entries[index].FirmwareVersion;
                LogBuffers[index].Append(StringArrayConcat.Concat(logParts));
                LogBuffers[index].Append(StringConcatFour.Concat(Messages.GetString(0xBB1), Entries[index].FirmwareKey.ToString(Messages.GetString(0xBE7)), Messages.GetString(0x1062), LogFolder));
            }
            catch (System.Exception error)
            {
                // An exception fails the device like a stage that gives up: it is logged, shown in
                // the device's row when the row is known, and counted in BootStage.
                ErrorLogger.WriteLog(string.Concat(System.DateTime.Now.ToString(Messages.GetString(0x311)), "\tProgramming of entry ", state, " stopped: ", error, LogFolder), "");
                if (deviceId >= 0)
                {
                    ShowStatus(StringConcatenation.Concat(Footer, error.Message), deviceId, ConfigReader.GetInt(0x1404));
                }
                UseFastMode = ConfigReader.GetInt(0x1408) != 0x0;
                Interlocked.Increment(ref BootStage);
            }
            finally
            {
                // Every way out, early returns included, closes the loader's device handle.
                loader.Dispose();
            }
        }
    }
}
