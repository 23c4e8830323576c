/*
 * Runs the Ingenico UC285 pinpad over a pseudo-terminal that plays the device side with lines of
 * "NAME=value" or a message name. Start finds the pinpad by its USB device ID, queues the pinpad
 * status and any extra reports, connects and waits for the first status query, so each test begins
 * with a started reader; Send writes device lines, Swipe sends the P23 fields of one read followed
 * by M23_CUST_SELECT_SALE, and Hex gives the hex form that EMV tag lines carry. The tests cover
 * the swipe prompt, encrypted and plain swipes, failed reads, taps, chip reads and EMV checkout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Service.Configuration.Enums;
using Xunit;

namespace Service.Device.Tests
{
    [Collection("Machine")]
    public class IngenicoTests : IDisposable
    {
        private readonly PseudoTerminal port = new PseudoTerminal();
        /// <summary>
        /// Events come from the port's reading thread, so both lists are filled under a lock.
        /// </summary>
        private readonly List<CardData> cards = new List<CardData>();
        private readonly List<CardReadErrorTypes> errors = new List<CardReadErrorTypes>();
        private IngenicoUC285 reader;

        /// <summary>
        /// The pinpad's reports waiting on the port are taken in when Start connects; a status
        /// other than "00" leaves the status monitor idle after its first query.
        /// </summary>
        private IngenicoUC285 Start(TestConfiguration config, string waiting = "")
        {
            config.Set(SettingNames.DEVICES_MAGNETICSTRIPEREADER, magneticStripeReaderTypes.INGENICOUC285);
            // The cast fails the test if the factory returns anything but the real UC285 for this
            // device.
            reader = (IngenicoUC285)port.Discovered(@"USBVCOM\VID_0B00&PID_0057\0001",
                () => MagneticStripeReader.Factory(config, new DeviceService(), new TestLanguage()));
            reader.CardRead += (sender, card) => { lock (cards) cards.Add(card); };
            reader.CardReadError += (sender, error) => { lock (errors) errors.Add(error); };
            port.WriteWaiting("P01_PINPADSTATUS=01\n" + waiting);
            reader.Start();
            Assert.True(port.WaitFor("M11_STATUS\n"));
            return reader;
        }

        private static string Hex(string text)
        {
            // Uppercase hex of the ASCII bytes: "VISA CREDIT", 11 characters, becomes 22 hex
            // digits, with length byte 0B.
            return Convert.ToHexString(Encoding.ASCII.GetBytes(text));
        }

        private void Send(params string[] lines)
        {
            port.Write(string.Join("\n", lines) + "\n");
        }

        private void Swipe(string track2, string encrypted = "", string returnCode = "0", string bitmap = "M")
        {
            // By default the read has return code 0 and bitmap M; the other tests vary both to
            // produce failures.
            Send($"P23_RETURN_CODE={returnCode}", $"P23_BITMAP={bitmap}", "P23_MAG_T1_SALE=%B4111^CARD^25?", $"P23_MAG_T2_SALE={track2}",
                $"P23_ENC_DATA_SALE={encrypted}", "M23_CUST_SELECT_SALE");
        }

        [Theory]
        [InlineData(creditHandlerClientTypes.DEMO, "Demo Loyalty")]
        [InlineData(creditHandlerClientTypes.USAT, "USAT Cash")]
        [InlineData(creditHandlerClientTypes.HEARTLAND, "Heartland Cash")]
        public void SwipePromptNamesTheStoredValue(creditHandlerClientTypes client, string storedValue)
        {
            Start(new TestConfiguration()
                .Set(SettingNames.CREDITHANDLER_CLIENT, client)
                .Set(SettingNames.CREDITHANDLER_USAT_STOREDVALUENAME, "USAT Cash")
                .Set(SettingNames.CREDITHANDLER_HEARTLAND_STOREDVALUENAME, "Heartland Cash"));

            // DEMO needs no name setting and still says Demo Loyalty; USAT and HEARTLAND take
            // their stored-value names from the two settings.
            Assert.True(port.WaitFor($"M00_STATUS\nP40_DISPLAY=Swipe {storedValue} Card\nP40_DEVICES=M\nM23_CUST_SELECT_SALE\n"));
        }

        [Fact]
        public void EncryptedSwipesRaiseCardRead()
        {
            Start(new TestConfiguration(), "P07_DEVICE_SERIAL_NO_TERM=80012345\nP07_KEY_SERIAL_NO=FFFF01\n");
            // Both serial numbers come from the P07 reports queued before Start.
            Assert.Equal(("80012345", "FFFF01"), (reader.GetMfgSerialNumber(), reader.GetSerialNumber()));

            Swipe("4111=2512", "KSN1:1:x:TRACKONE");
            Swipe("4111=2512", "KSN2:2:x:TRACKTWO");
            // In the encrypted field "KSN:n:x:data", n of 1 makes the data track 1, 2 makes it
            // track 2, and 4 splits it: the first 16 characters, 0123456789ABCDEF, go to track 1
            // and the rest, TRACKTWO, to track 2.
            Swipe("4111=2512", "KSN3:4:x:0123456789ABCDEFTRACKTWO");

            Assert.True(Wait.Until(() => cards.Count == 3));
            Assert.Equal(("KSN1", "TRACKONE", null), (cards[0].KeySerialNumber, cards[0].Track1, cards[0].Track2));
            Assert.Equal(("KSN2", null, "TRACKTWO"), (cards[1].KeySerialNumber, cards[1].Track1, cards[1].Track2));
            Assert.Equal(("0123456789ABCDEF", "TRACKTWO"), (cards[2].Track1, cards[2].Track2));
            // With encryption the masked track 2 is the swiped text as sent, without the ; and ?
            // that plain reads add.
            Assert.Equal("4111=2512", cards[2].Track2Masked);
        }

        [Fact]
        public void UnencryptedSwipesFollowTheChipRules()
        {
            Start(new TestConfiguration(), "P61_ELEMENT_VALUE=4\nP90_RETURN_CODE=0\nP90_KEY=KEYBLOCK\n");

            // The Visa track's service code 101 needs no chip, so the read is accepted with its
            // masked track and the key block from the queued P90 report.
            Swipe("4111111111111111=25121010000");
            Assert.True(Wait.Until(() => cards.Count == 1));
            Assert.Equal(("VISA", ";4111111111111111=25121010000?", "KEYBLOCK"), (cards[0].Brand, cards[0].Track2Masked, cards[0].KeyTransmissionBlock));

            // Service code 201 marks a chip card, so with fallback off the swipe is refused with
            // MSR_USE_CHIP.
            Swipe("5454545454545454=25122010000");
            Assert.True(Wait.Until(() => errors.Count == 1));
            Assert.Equal(CardReadErrorTypes.MSR_USE_CHIP, errors[0]);

            reader.MsrFallbackEnabled = true;
            Swipe("5454545454545454=25122010000");
            Assert.True(Wait.Until(() => cards.Count == 2));
            Assert.Equal(("MASTERCARD", FallBackStatus.NONE), (cards[1].Brand, cards[1].Fallback));

            reader.MsrFallbackEnabled = false;
            // A failed chip read (return code 1, bitmap Q) lets the next chip-card swipe through,
            // marked CHIP_FAILED_PREV_SUCCESS.
            Swipe("", returnCode: "1", bitmap: "Q");
            Swipe("5454545454545454=25122010000");
            Assert.True(Wait.Until(() => cards.Count == 3));
            Assert.Equal(FallBackStatus.CHIP_FAILED_PREV_SUCCESS, cards[2].Fallback);

            // The truncated track 4111=25 is refused with MSR_READ_FAILURE.
            Swipe("4111=25");
            Assert.True(Wait.Until(() => errors.Count == 3));
            Assert.Equal(new[] { CardReadErrorTypes.MSR_USE_CHIP, CardReadErrorTypes.EMV_READ_FAILURE, CardReadErrorTypes.MSR_READ_FAILURE }, errors);

            // A reader without EMV gives no key block: the swiped track itself is read
            Send("P61_ELEMENT_VALUE=1");
            Swipe("4111111111111111=25121010000");
            Assert.True(Wait.Until(() => cards.Count == 4));
            Assert.Equal(("VISA", "4111111111111111=25121010000", null), (cards[3].Brand, cards[3].Track2, cards[3].KeyTransmissionBlock));
        }

        [Fact]
        public void FailedReadsRaiseTheirErrorsAndStepTheFallback()
        {
            Start(new TestConfiguration());

            Swipe("", returnCode: "1", bitmap: "Q");
            Swipe("", returnCode: "1", bitmap: "S");
            // Bitmaps Q and S both give EMV_READ_FAILURE, lower-case q gives EMVCL_READ_FAILURE
            // and M gives MSR_READ_FAILURE.
            Swipe("", returnCode: "1", bitmap: "q");
            Swipe("", returnCode: "1", bitmap: "M");
            Assert.True(Wait.Until(() => errors.Count == 4));
            Assert.Equal(new[] { CardReadErrorTypes.EMV_READ_FAILURE, CardReadErrorTypes.EMV_READ_FAILURE, CardReadErrorTypes.EMVCL_READ_FAILURE, CardReadErrorTypes.MSR_READ_FAILURE }, errors);
            // After these failures in a row the fallback state is CHIP_FAILED_PREV_FAILED.
            Assert.Equal(FallBackStatus.CHIP_FAILED_PREV_FAILED, reader.FallBack);

            // A return code of 0 with bitmap Q resets the fallback to NONE.
            Swipe("", bitmap: "Q");
            Assert.True(Wait.Until(() => reader.FallBack == FallBackStatus.NONE));
        }

        [Fact]
        public void TapReadsComeFromTheEmvTags()
        {
            Start(new TestConfiguration());

            // Each tag line is TAG=hex value; the reader collects them until M117_GET_TAG_EMV.
            Send("57=4111111111111111D2512101000F", "9F06=A0000000031010", "50=" + Hex("VISA CREDIT"), "FF1F=" + Hex("ENCTRACK"),
                "FF20=" + Hex("KEYBLOCK"), "FF21=" + Hex("KSN9"), "9F02=000000000499", "5A=4111111111111111", "M117_GET_TAG_EMV");
            Assert.True(Wait.Until(() => cards.Count == 1));
            CardData card = cards[0];
            // Tag 57's D separator becomes =, the trailing F pad is dropped, and ; and ? are
            // added.
            Assert.Equal(";4111111111111111=2512101000?", card.Track2Masked);
            // AID A0000000031010 gives the brand VISA, while the application name is tag 50
            // decoded from hex.
            Assert.Equal(("A0000000031010", "VISA", "VISA CREDIT"), (card.Aid, card.Brand, card.Application));
            Assert.Equal(("ENCTRACK", "KEYBLOCK", "KSN9"), (card.Track2, card.KeyTransmissionBlock, card.KeySerialNumber));
            // EmvTags rebuilds tag, one-byte length and value for 9F06, 50 and 9F02 only, in the
            // order sent: the 7-byte AID takes length 07, the 11-character label 0B, the 6-byte
            // amount 06; 5A and the FF1F to FF21 tags are left out.
            Assert.Equal("9F0607A0000000031010" + "500B" + Hex("VISA CREDIT") + "9F0206000000000499", card.EmvTags);

            Send("1012=" + Hex("04"), "M117_GET_TAG_EMV");
            Send("1003=" + Hex("E"), "1010=" + Hex("CNSUP"), "M117_GET_TAG_EMV");
            Assert.True(Wait.Until(() => errors.Count == 2));
            // Neither tag set yields a card; the second also moves the fallback state.
            Assert.Equal(new[] { CardReadErrorTypes.EMVCL_NORMAL_DECLINE, CardReadErrorTypes.CHIP_FALLBACK_MSR }, errors);
            Assert.Equal(FallBackStatus.CHIP_FAILED_PREV_SUCCESS, reader.FallBack);
            Assert.Single(cards);
        }

        [Fact]
        public void ChipDataIsSentWhenTheCardIsRemoved()
        {
            Start(new TestConfiguration());

            Send("P01_PINPADSTATUS=18", "M09_CARD_STATUS", "9F06=A0000000041010", "M117_GET_TAG_EMV");
            // After status 18 the collected chip data is held; only the later status 06 report
            // releases it, with the brand taken from AID A0000000041010.
            Assert.False(Wait.Until(() => cards.Count > 0, 300));
            Send("P01_PINPADSTATUS=06", "M09_CARD_STATUS");

            Assert.True(Wait.Until(() => cards.Count == 1));
            Assert.Equal("MASTERCARD", cards[0].Brand);
        }

        [Fact]
        public void EmvCheckoutSendsTheAmountInCents()
        {
            Start(new TestConfiguration(), "P61_ELEMENT_VALUE=9\n");
            // With P61 value 9 queued, IsNFCEnabled reports false.
            Assert.False(reader.IsNFCEnabled());

            reader.StartEmv(4.99m);
            // 4.99 is sent as 499 cents, then the prompt switches to Pay Now with devices MSC.
            Assert.True(port.WaitFor("P13_AMOUNT=499\nM13_AMOUNT\nP40_DISPLAY=Pay Now\nP40_DEVICES=MSC\nM23_CUST_SELECT_SALE\n"));
            reader.StopEmv();
            // StopEmv goes back to the swipe prompt with devices M; with no client set the prompt
            // names Demo Loyalty.
            Assert.True(port.WaitFor("P40_DEVICES=MSC\nM23_CUST_SELECT_SALE\nM00_STATUS\nP40_DISPLAY=Swipe Demo Loyalty Card\nP40_DEVICES=M\n"));

            var manual = new CardData { Track2 = "4111" };
            // A manual payment raises the very CardData object passed in.
            reader.ManualCreditPayment(manual);
            Assert.Same(manual, Assert.Single(cards));
        }

        public void Dispose()
        {
            reader?.Stop();
            port.Dispose();
        }
    }
}
