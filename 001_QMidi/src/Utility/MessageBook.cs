/*
 * Keeps the application's message texts in a numbered table filled once by the static constructor,
 * and turns a number plus optional arguments into either a plain string or a Message object. The
 * number range shows how many placeholders a template expects: 1 to 85 take none, 101 to 153 use
 * {0}, 201 to 216 use {0} and {1}, and 301 to 306 use {0} to {2}. The Message overload also
 * attaches a fixed list of detail hints for number 60 through GetDetailMessages. AddMessage merges
 * such messages into a caller's list without repeating a description or a hint.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi.Utility
{
    public static class MessageBook
    {
        /// <summary>
        /// Maps a message number to its template; written only in the static constructor and read
        /// by both GetMessage forms.
        /// </summary>
        private static Dictionary<int, string> _messages;

        /// <summary>
        /// Dictionary.Add throws on a repeated key, and a throw here stops the class from
        /// initialising, so every number added below must be unique. Numbers never added, such as
        /// 68, 142 and 145, simply find nothing on lookup.
        /// </summary>
        static MessageBook()
        {
            _messages = new Dictionary<int, string>();

            // Numbers 1 to 85 are complete sentences with no placeholders, so they come back
            // unchanged whatever arguments are passed.
            _messages.Add(1, "Build Fail!");
            _messages.Add(2, "Build OK!");
            _messages.Add(3, "Over Supported Sample Rate of Computer System.");
            _messages.Add(4, "Project has been changed. Do you want to save?");
            _messages.Add(5, "File name doesn't support unicode.");
            _messages.Add(6, "Default Idb is not exsited.");
            _messages.Add(7, "Envelope editing is not allowed for Head Section.");
            _messages.Add(8, "Default Idb is exsited.");
            _messages.Add(9, "IDB has been changed. Do you want to save?");
            _messages.Add(10, "Current Idb doesn't set.");
            _messages.Add(11, "There is no selected mid file.");
            _messages.Add(12, "Idb path can not be empty.");
            _messages.Add(13, "This is not a Q-MIDI envelope file.");
            _messages.Add(14, "Please set tail section in Wav Editor for displaying wav in Synthesize Editor.");
            _messages.Add(15, "Invalid value.");
            _messages.Add(16, "The project file will be upgraded to new version and new project file extension is .mpr3.");
            _messages.Add(17, "Open project failed.");
            _messages.Add(18, "This is not Q-MIDI project.");
            _messages.Add(19, "Unexpected error occurred.Please try again or re-start application.");
            _messages.Add(20, "Download failed.");
            _messages.Add(21, "Export Resources completed.");
            _messages.Add(22, "Export Resources failed.");
            _messages.Add(23, "Download completed.");
            _messages.Add(24, "Convert completed.");
            _messages.Add(25, "Convert failed.");
            _messages.Add(26, "Save project failed.");
            _messages.Add(27, "Save IDB failed.");
            _messages.Add(28, "The file is saved in the new format and is not supported by this version of software. Do you want to download and install the newer version?");
            _messages.Add(29, "Wrong Password!");
            _messages.Add(30, "Export Ev1 File failed.");
            _messages.Add(31, "Export Ev2 File failed.");
            _messages.Add(32, "There is no wav to add subpatch. Please add wav in Wav Manager.");
            _messages.Add(33, "Export Wav completed.");
            _messages.Add(34, "Export Wav failed.");
            _messages.Add(35, "There is no select range to set.");
            _messages.Add(36, "SPI project file generate fail.");
            _messages.Add(37, "No applicable SPI_Encoder found.");
            _messages.Add(38, "SPI_Encoder invokes fail.");
            _messages.Add(39, "The version of SPI_Encoder is too old. Please update SPI_Encoder.");
            _messages.Add(40, "QC file cann't be generated.");
            _messages.Add(41, "Export mark list failed.");
            _messages.Add(42, "File name cann't contain unicode or special character : \\ / : * ? < > |");
            _messages.Add(43, "Invalid project name.");
            _messages.Add(44, "Midi project path cannot contain '[' or ']'.");
            _messages.Add(45, "Simulation failed.");
            _messages.Add(46, "Add IDB failed. Please add idb file again later.");
            _messages.Add(47, "New project failed. Please close useless application and retry.");
            _messages.Add(48, "SPI_Encoder load fail.");
            _messages.Add(49, "SPI_Encoder generate pack.bin fail.");
            _messages.Add(50, "Import Ev1 File failed.");
            _messages.Add(51, "Import Ev2 File failed.");
            _messages.Add(52, "The mid file is not supported.");
            _messages.Add(53, "MIDI Converter convert failed.");
            _messages.Add(54, "Export completed.");
            _messages.Add(55, "Export failed.");
            _messages.Add(56, "Print failed.");
            _messages.Add(57, "Save IDB completed.");
            _messages.Add(58, "Add IDB failed.");
            _messages.Add(59, "Selected files will be removed. Do you want to continue?");
            // The text ends with a colon because GetDetailMessages attaches seven hints for this
            // number; the plain string overload returns the sentence without them.
            _messages.Add(60, "Convert failed due to CPU overloading. To reduce loading:");
            _messages.Add(61, "Invalid project directory.");
            _messages.Add(62, "Please execute Convert or Download to generate build result first.");
            _messages.Add(63, "Please open project first.");
            _messages.Add(64, "Porject has been existed and will be replaced. Continue?");
            _messages.Add(65, "Add MIDI Package completed.");
            _messages.Add(66, "Add MIDI Package failed.");
            _messages.Add(67, "NY2 and NY5A MIDI project are not supported.");
            _messages.Add(69, "The range of loop sample count must be between 7 and 460 in NY5+. The wav file of the subpatch will be re-sampled.");
            _messages.Add(70, "Extract completed.");
            _messages.Add(71, "Extract failed.");
            _messages.Add(72, "Multiple nodes are not allowed at the same time! Please reset time.");
            _messages.Add(73, "Please check CPU Loading Analysis in Convert Settings and execute Convert or Download to generate cpu loading first.");
            _messages.Add(74, "Selected files will be removed. Do you want to save?");
            _messages.Add(75, "The characters of file path is over the maximum limit allowed by the operating system.");
            _messages.Add(76, "Invalid file name.");
            _messages.Add(77, "The NY8L project is no more supported by this version of software.");
            _messages.Add(78, "Source file of the subpatch only supports 2 samplerates.");
            _messages.Add(79, "The file name only supports a-z, A-Z, 0-9, underline or desh characters.");
            _messages.Add(80, "The idb file is not supported for current ic series.");
            _messages.Add(81, "Base Pitch of the subpatch only supports 2 pitches.");
            _messages.Add(82, "The idb file is not supported for current project type.");
            _messages.Add(83, "The project file is supported for NY2 / NY5 series.");
            _messages.Add(84, "Merge IDB failed.");
            _messages.Add(85, "There is no envelope to export. Please set Env File.");

            // From 101 on, each template expects one argument as {0}. Calling GetMessage(105) with
            // no arguments returns the raw text with {0} still in it, because formatting is
            // skipped.
            _messages.Add(101, "The maximum of the subpatch is {0}.");
            _messages.Add(102, "{0} already existed! Please rename.");
            _messages.Add(103, "{0} is used, Delete?");
            _messages.Add(104, "{0} is from old version of Q-MIDI and is no longer supported. It will be converted to new format.");
            _messages.Add(105, "{0} is not found!");
            _messages.Add(106, "{0} has been changed or removed. Relocate?");
            // The \r\n puts the argument on a line of its own.
            _messages.Add(107, "Please use other browser to open the file as below:\r\n{0}");
            _messages.Add(108, "{0} can not be invoked correctly.");
            _messages.Add(109, "All subpatch are removed if Source File of the subpatch is {0}.");
            _messages.Add(110, "{0} is not found.Relocate wav file?");
            _messages.Add(111, "{0} already repeated in the position! Please change mark name.");
            _messages.Add(112, "The maximum of env file is {0}.");
            _messages.Add(113, "The maximum of instrument file is {0}.");
            _messages.Add(114, "Index = {0} env file is not found.");
            _messages.Add(115, "Index = {0} instrument file is not found.");
            _messages.Add(116, "{0} convert failed.");
            _messages.Add(117, "{0} open fail.");
            _messages.Add(118, "{0} should be between 4K and 44.1K Hz.");
            _messages.Add(119, "{0} is not a mono voice file.");
            _messages.Add(120, "{0} is not a 16-bit voice file.");
            _messages.Add(121, "The loop information of {0} is incorrect.");
            _messages.Add(122, "{0} is not supported.");
            _messages.Add(123, "New project failed in the path {0}.");
            _messages.Add(124, "Save project failed in the path {0}.");
            _messages.Add(125, "Open project failed in the path {0}.");
            _messages.Add(126, "New IDB failed in the path {0}.");
            _messages.Add(127, "Save IDB failed in the path {0}.");
            _messages.Add(128, "Open IDB failed in the path {0}.");
            _messages.Add(129, "{0} has been changed and will reload.");
            _messages.Add(130, "{0} is not found. Relocate?");
            _messages.Add(131, "It is not found for base pitch {0} of subpatch.");
            _messages.Add(132, "The pitch of every note must equal to base pitch of used subpatch when MIDI Channel = {0}.");
            _messages.Add(133, "The maximum sample rate of instrument file is {0} Hz.");
            _messages.Add(134, "{0} is locked by another process. Please unlock and try again later.");
            _messages.Add(135, "The total count of converted mid files is over maximum {0}.");
            _messages.Add(136, "{0} already exists.\r\nDo you want to relace it?");
            _messages.Add(137, "Base pitch and loop range of all subpatch will be replaced if Source File of the subpatch is {0}. Replace?");
            _messages.Add(138, "The maximum of total mid files is {0}. Please remove some mid files.");
            _messages.Add(139, "The maximum time of node is {0}! Please reset time.");
            _messages.Add(140, "{0} is not a Q-MIDI envelope file.");
            _messages.Add(141, "{0} are not Q-MIDI envelope file.");
            _messages.Add(143, "The function only supports {0}.");
            _messages.Add(144, "{0} is not Q-MIDI supported mid file.");
            _messages.Add(146, "The samplerate of {0} should be between 4K and 62.5K Hz.");
            // {0} appears twice here and in 148, and string.Format fills both places from the same
            // single argument.
            _messages.Add(147, "The version of {0} is too old. Please update {0}.");
            _messages.Add(148, "{0} is not found. Please install {0}.");
            _messages.Add(149, "The base pitch of wav file only supports {0}.");
            _messages.Add(150, "The samplerate of subpatch only supports {0} Hz.");
            _messages.Add(151, "The file name of {0} already existed! Please rename.");
            _messages.Add(152, "The maximum of total env files is {0}. Please remove some env files.");
            _messages.Add(153, "{0} is not a valid envelope file.");

            // From 201 on, templates need two arguments; passing only one makes string.Format
            // throw a FormatException, because {1} has no value.
            _messages.Add(201, "{0} is not found in {1}.");
            _messages.Add(202, "The pitch range of Timbre [{0}] SubPatch [{1}] is overlap.");
            _messages.Add(203, "The loop range of Timbre [{0}] SubPatch [{1}] must be set.");
            _messages.Add(204, "{0} already exists in {1}. Please rename.");
            _messages.Add(205, "The sample rate of used wav file only support {0}Hz when MIDI Channel = {1}.");
            _messages.Add(206, "{0} already existed in {1}! Please rename.");
            _messages.Add(207, "The convert channel count of {0} must be between 1 and {1}.");
            _messages.Add(208, "{0} open failed in {1}.");
            _messages.Add(209, "The sample count of the loop section must be between {0} and {1} in NY5+. Please reset.");
            _messages.Add(210, "The samplerate of the subpatch must be {0} when base pitch is {1}");
            _messages.Add(211, "The loop range of Instrument [{0}] SubPatch [{1}] must be reset.");
            _messages.Add(212, "The loop range of Percussion [{0}] SubPatch [{1}] must be reset.");
            _messages.Add(213, "The env file of Instrument [{0}] SubPatch [{1}] must be reset.");
            _messages.Add(214, "Base pitch {0} had been used in Instruments [{1}].");
            _messages.Add(215, "The base pitch of wav file only supports {0}~{1}.");
            _messages.Add(216, "{0} could not accessed. ({1} IDB)");

            // Templates from 301 on take three arguments; for 306, ("5", "A", "B") gives Patch
            // number 5 in A already existed in B! Do you want to replace?
            _messages.Add(301, "The pitch range of Timbre [{0}] & Timbre [{1}] in Instrument [{2}] overlap each other.");
            _messages.Add(302, "The pitch range of Timbre [{0}] & Timbre [{1}] in Percussion [{2}] overlap each other.");
            _messages.Add(303, "The base pitch of used subpatch In Instrument [{0}] must equal to {1} when MIDI Channel = {2}.");
            _messages.Add(304, "The base pitch of used subpatch In Percussion [{0}] must equal to {1} when MIDI Channel = {2}.");
            _messages.Add(305, "The pitch range must be between {0} ~ {1} when the base pitch of subpatch is {2}.");
            _messages.Add(306, "Patch number {0} in {1} already existed in {2}! Do you want to replace?");
        }

        /// <summary>
        /// Returns the template for number, formatted with parameters when at least one is given,
        /// or string.Empty when the number is not in the table. For example, GetMessage(105,
        /// "a.wav") returns a.wav is not found!, and any arguments beyond the template's
        /// placeholders are ignored by string.Format.
        /// </summary>
        public static string GetMessage(int number, params string[] parameters)
        {
            string sMessage = string.Empty;
            // _messages is set by the static constructor before any call, so in practice only
            // numbers missing from the table fall through to the empty result.
            if (_messages != null &&
                _messages.ContainsKey(number))
            {
                sMessage = _messages[number];

                // Skipping Format when there are no arguments returns placeholder text as written
                // instead of throwing.
                if (parameters != null && parameters.Length > 0)
                {
                    sMessage = string.Format(sMessage, parameters);
                }
            }

            return sMessage;
        }

        /// <summary>
        /// The cast passes a null array rather than an array holding one null, so the check above
        /// treats it as no arguments.
        /// </summary>
        public static string GetMessage(int number)
        {
            return GetMessage(number, (string[])null);
        }

        /// <summary>
        /// Handles only number 60: IsExpand is set, and DetailMessages is replaced by seven
        /// numbered hints in a fixed order. Any other number leaves the message as it was
        /// constructed.
        /// </summary>
        private static void GetDetailMessages(Message message)
        {
            if (message.Number == 60)
            {
                message.IsExpand = true;

                DetailMessage msg1 = new DetailMessage()
                {
                    DetailDescription = "1. Reduce pitch coverage range of all used sub-patches.",
                };

                DetailMessage msg2 = new DetailMessage()
                {
                    DetailDescription = "2. Reduce output sample rate."
                };

                DetailMessage msg3 = new DetailMessage()
                {
                    DetailDescription = "3. Change timbre encoding format to PCM.",
                };

                DetailMessage msg4 = new DetailMessage()
                {
                    DetailDescription = "4. Reduce MIDI channels.",
                };

                DetailMessage msg5 = new DetailMessage()
                {
                    DetailDescription = "5. Reduce sample rate of timbre waves.",
                };

                DetailMessage msg6 = new DetailMessage()
                {
                    DetailDescription = "6. Use higher clock frequency.",
                };

                DetailMessage msg7 = new DetailMessage()
                {
                    DetailDescription = "7. Change data access mode to quad for programmer's reference.",
                };

                // A new list is assigned on each call, so the hints replace whatever list the
                // message held instead of being appended to it.
                message.DetailMessages = new List<DetailMessage>() { msg1, msg2, msg3, msg4, msg5, msg6, msg7 };
            }
        }

        /// <summary>
        /// Builds a Message for number and type, or returns null when the number is unknown, unlike
        /// the string overload, which returns an empty string. Description holds the formatted
        /// text, while Parameters keeps the arguments exactly as passed, which may be null.
        /// </summary>
        public static Message GetMessage(int number, MessageType type, params string[] parameters)
        {
            Message message = null;
            if (_messages != null &&
                _messages.ContainsKey(number))
            {
                string description = _messages[number];
                if (parameters != null && parameters.Length > 0)
                {
                    description = string.Format(description, parameters);
                }

                message = new Message()
                {
                    Number = number,
                    Type = type,
                    Description = description,
                    Parameters = parameters,
                };

                // Details are attached after the Message is built, so a number 60 message from
                // here carries its seven hints.
                GetDetailMessages(message);
            }
            return message;
        }

        public static Message GetMessage(int number, MessageType type)
        {
            // As in the string overload, the cast hands over a null array, so the resulting
            // Message's Parameters is null.
            return GetMessage(number, type, (string[])null);
        }

        /// <summary>
        /// Adds msg to msgs unless a message with the same Description, compared exactly and
        /// case-sensitively, is already there. In that case only msg's new hints are copied into
        /// the existing message, and msg itself, with its Number and Type, is not added. A null
        /// list or null message makes the call do nothing.
        /// </summary>
        public static void AddMessage(List<Message> msgs, Message msg)
        {
            if (msgs == null || msg == null)
            {
                return;
            }

            bool isFound = false;
            // The search is linear and stops at the first matching description, so only that entry
            // is merged even if the list holds more with the same text.
            foreach (Message m in msgs)
            {
                if (m.Description == msg.Description)
                {
                    isFound = true;

                    // When descriptions match, both messages need a non-null DetailMessages,
                    // because the loops walk both. Adding a second number 60 message to a list
                    // that already holds one adds no hint, since all seven are found.
                    foreach (DetailMessage msgDetail in msg.DetailMessages)
                    {
                        bool isDetalFound = false;
                        foreach (DetailMessage msgM in m.DetailMessages)
                        {
                            // Hints are compared ignoring case through ToLower, unlike
                            // descriptions, so a hint that differs only in letter case is not
                            // added again.
                            if (msgDetail.DetailDescription.ToLower() == msgM.DetailDescription.ToLower())
                            {
                                isDetalFound = true;
                                break;
                            }
                        }

                        if (!isDetalFound)
                        {
                            // The existing message is changed in place, so anyone already holding
                            // that message sees the added hint.
                            m.DetailMessages.Add(msgDetail);
                        }
                    }
                    break;
                }
            }

            // Only a message with a new description extends the list, so a list built only through
            // this method holds at most one entry per description.
            if (!isFound)
            {
                msgs.Add(msg);
            }
        }
    }
}
