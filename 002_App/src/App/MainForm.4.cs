using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace App
{
	public partial class MainForm : Form
	{
		protected string LogFolder;
		internal static List<CacheEntry> Entries;
		internal static List<StringBuilder> LogBuffers;
		protected static string Footer;
		protected static int BootStage;
		protected static bool AutoStart;
		protected Button ActionButton;
		internal TextBox VersionBox;
		internal TextBox SerialBox;
		internal TextBox ModelBox;
		internal TextBox StatusBox;
		internal TextBox PathBox;
		internal TextBox TimeBox;
		internal TextBox IdBox;
		internal TextBox NoteBox;
		internal TextBox ErrorBox;
		internal TextBox ResultBox;

		/// <summary>
		/// Any exception while clearing is swallowed, so a missing or disposed control stops the
		/// clearing partway without an error.
		/// </summary>
		protected void ClearInputs()
		{
			try
			{
				Color a = SystemColors.Control;
				ResultBox.Text = "";
				ResultBox.BackColor = a;
				VersionBox.Text = "";
				VersionBox.BackColor = a;
				ModelBox.Text = "";
				ModelBox.BackColor = a;
				SerialBox.Text = "";
				SerialBox.BackColor = a;
				StatusBox.Text = "";
				StatusBox.BackColor = a;
				ErrorBox.Text = "";
				ErrorBox.BackColor = a;
				NoteBox.Text = "";
				NoteBox.BackColor = a;
				IdBox.Text = "";
				IdBox.BackColor = a;
				TimeBox.Text = "";
				TimeBox.BackColor = a;
				PathBox.Text = "";
				PathBox.BackColor = a;
				for (int i = ConfigReader.GetValue(4764); i < ConfigReader.GetValue(4776); i += ConfigReader.GetValue(4772))
				{
					SetGridText("", ConfigReader.GetValue(4768), i);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Keys that match neither shortcut fall through to a fixed result instead of the base
		/// handler.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message message, Keys keys)
		{
			if ((int)keys == ConfigReader.GetValue(4780))
			{
				if (ActionButton.Enabled)
				{
					RunScan(null, UiEvents.EmptyArgs);
				}

				return ConfigReader.GetValue(4788) != 0;
			}

			if ((int)keys == ConfigReader.GetValue(4784))
			{
				OpenHelpLink(null, UiEvents.EmptyArgs);
				return ConfigReader.GetValue(4792) != 0;
			}

			return ConfigReader.GetValue(4796) != 0;
		}

		/// <summary>
		/// Runs once per device, with state holding that device's index into Entries and
		/// LogBuffers. Every path out of the loader block bumps BootStage exactly once through
		/// Interlocked, so a waiter can count finished devices across threads.
		/// </summary>
		protected void ProcessDevice(object state)
		{
			int index = (int)state;
			using (FileCleaner loader = new FileCleaner())
			{
				int num = ConfigReader.GetValue(4800);
				int indexID = Entries[index].IndexID;

				if (!Entries[index].InBootMode)
				{
					byte[] data = loader.ReadFile(Entries[index].FilePath);

					// Read retry loop: num counts attempts; a file with the marker byte sets num
					// to a value that ends the loop, while null, empty, short or unmarked data
					// adds to num until its failure threshold is hit.
					while (num < ConfigReader.GetValue(4884))
					{
						// At one attempt count the thread pauses and reads the file again before
						// the checks below run.
						if (num == ConfigReader.GetValue(4804))
						{
							Thread.Sleep(ConfigReader.GetValue(4808));
							data = loader.ReadFile(Entries[index].FilePath);
						}

						if (data == null)
						{
							num += ConfigReader.GetValue(4812);

							if (num == ConfigReader.GetValue(4816))
							{
								// A failed device still counts toward BootStage before returning,
								// so the count is not left short.
								int newValue = Interlocked.Increment(ref BootStage);
								ReportStatus(Footer + Messages.Get(2081), indexID, ConfigReader.GetValue(4820));
								return;
							}
						}
						else if (data.Length == 0)
						{
							num += ConfigReader.GetValue(4824);

							if (num == ConfigReader.GetValue(4828))
							{
								int newValue = Interlocked.Increment(ref BootStage);
								ReportStatus(Footer + Messages.Get(2081), indexID, ConfigReader.GetValue(4832));
								return;
							}
						}
						else if (data.Length < ConfigReader.GetValue(4836))
						{
							num += ConfigReader.GetValue(4840);

							if (num == ConfigReader.GetValue(4844))
							{
								int newValue = Interlocked.Increment(ref BootStage);
								ReportStatus(Footer + Messages.Get(2134), indexID, ConfigReader.GetValue(4848));
								return;
							}
						}
						else if (data.Length > ConfigReader.GetValue(4852) && data[ConfigReader.GetValue(4856)] == BootFlags.Marker)
						{
							// The command header is cut from the file here and kept on the entry,
							// and the flash call below sends it.
							Entries[index].Command = ArraySlicer.Slice<byte>(data, ConfigReader.GetValue(4860), ConfigReader.GetValue(4864));
							num = ConfigReader.GetValue(4868);
						}
						else
						{
							num += ConfigReader.GetValue(4872);

							if (num == ConfigReader.GetValue(4876))
							{
								int newValue = Interlocked.Increment(ref BootStage);
								ReportStatus(Footer + Messages.Get(2189), indexID, ConfigReader.GetValue(4880));
								return;
							}
						}
					}

					// Log lines go into this device's own buffer, so parallel devices do not
					// interleave text.
					StringBuilder log = LogBuffers[index];
					string[] array = new string[ConfigReader.GetValue(4888)];
					array[ConfigReader.GetValue(4892)] = DateTime.Now.ToString(Messages.Get(785));
					array[ConfigReader.GetValue(4896)] = Messages.Get(1321);
					array[ConfigReader.GetValue(4900)] = indexID.ToString();
					array[ConfigReader.GetValue(4904)] = Messages.Get(2970);
					array[ConfigReader.GetValue(4908)] = Entries[index].FirmwareVersion;
					log.Append(string.Concat(array));
					LogBuffers[index].Append(string.Concat(Messages.Get(1426), ErrorLogger.ToHex(Entries[index].Command, ConfigReader.GetValue(4912) != 0), LogFolder));
					this.ReportStatus(Footer + Messages.Get(3083), indexID, ConfigReader.GetValue(4916));
					num = ConfigReader.GetValue(4920);
					data = loader.FlashFile(Entries[index].FilePath, Entries[index].Command);
					// Flash retry loop: null or empty data from FlashFile sets num to a value that
					// leaves the loop; any other result counts as a failed attempt.
					while (num < ConfigReader.GetValue(4960))
					{
						if (num == ConfigReader.GetValue(4924))
						{
							Thread.Sleep(ConfigReader.GetValue(4928));
							data = loader.FlashFile(Entries[index].FilePath, Entries[index].Command);
						}

						if (data == null)
						{
							num = ConfigReader.GetValue(4932);
							// This static flag is written from worker threads without a lock, so
							// whichever device writes last decides its value.
							MainForm.AutoStart = ConfigReader.GetValue(4936) != 0;
						}
						else if (data.Length == 0)
						{
							num = ConfigReader.GetValue(4940);
							MainForm.AutoStart = ConfigReader.GetValue(4944) != 0;
						}
						else
						{
							num += ConfigReader.GetValue(4948);

							if (num == ConfigReader.GetValue(4952))
							{
								ReportStatus(Footer + Messages.Get(3128), indexID, ConfigReader.GetValue(4956));
								int newValue = Interlocked.Increment(ref BootStage);
								return;
							}
						}
					}
				}
				else
				{
					// Devices already in boot mode skip reading and flashing and get a zero-filled
					// command of fixed length.
					CacheEntry entry = Entries[index];
					byte[] bytes = new byte[ConfigReader.GetValue(4964)];
					entry.Command = bytes;
				}

				// The normal exit from the loader block, counted like the failure returns above.
				int newValue2 = Interlocked.Increment(ref BootStage);
			}
		}
	}
}
