/*
 * Exercises the UCB command classes with no port: each command is checked for the request text it
 * formats and for how it parses a reply passed straight to SetResponse. Reply feeds the bytes,
 * requires SetResponse to report the command complete, and casts the result to the expected type.
 * Sell shows intermediate status replies that leave it incomplete, and an unanswered command shows
 * the timeout path.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Service.Device.Tests
{
    public class UcbTests
    {
        private static T Reply<T>(IUcbCommand command, string reply) where T : class, IUcbResponse
        {
            // SetResponse returns true for a reply that completes the command; an intermediate
            // sell reply returns false.
            Assert.True(command.SetResponse(Encoding.ASCII.GetBytes(reply)));
            return Assert.IsType<T>(command.GetResult());
        }

        [Fact]
        public void CommandsFormatTheirRequests()
        {
            // Requests are STX, the command text, then CR LF; missing MaxCredit arguments go out
            // as 0, and Sell adds a price only when one is given.
            Assert.Equal("\u0002Funds?\r\n", new Funds().GetCommand());
            Assert.Equal("\u0002price?A1\r\n", new Price(new object[] { "A1" }).GetCommand());
            Assert.Equal("\u0002sell;A1\r\n", new Sell(new object[] { "A1" }).GetCommand());
            Assert.Equal("\u0002sell;A1;150\r\n", new Sell(new object[] { "A1", 150 }).GetCommand());
            Assert.Equal("\u0002key;5\r\n", new Key(new object[] { "5" }).GetCommand());
            Assert.Equal("\u0002LED;1\r\n", new Led(new object[] { "1" }).GetCommand());
            Assert.Equal("\u0002MAXCREDIT;500;100\r\n", new MaxCredit(new object[] { 500, 100 }).GetCommand());
            Assert.Equal("\u0002MAXCREDIT;500;0\r\n", new MaxCredit(new object[] { 500 }).GetCommand());
            Assert.Equal("\u0002MAXCREDIT;0;0\r\n", new MaxCredit(new object[0]).GetCommand());
            Assert.Equal("\u0002temp;38\r\n", new UcbSetting(new object[] { "temp", 38 }).GetCommand());
            Assert.Equal("\u0002status?\r\n", new Status().GetCommand());
        }

        [Fact]
        public void MoneyAndStatusRepliesAreParsed()
        {
            // Money fields are in cents, so 125 becomes 1.25, and status codes map to
            // UcbMachineStatus, with S0 as READY.
            FundsResult funds = Reply<FundsResult>(new Funds(), "\u0002FUNDS: 125;250\r\n");
            Assert.Equal((1.25m, 2.50m), (funds.Cash, funds.Cashless));

            PriceResult price = Reply<PriceResult>(new Price(new object[] { "A1" }), "\u0002price=150;120;S0;25\r\n");
            Assert.Equal((1.50m, 1.20m, 0.25m, UcbMachineStatus.READY), (price.Amount, price.Discounted, price.Credit, price.Status));

            StatusResult status = Reply<StatusResult>(new Status(), "\u0002status=13;75;F38.5;H0;S9;R0;RA12\r\n");
            Assert.Equal((true, UcbMachineStatus.SELECTION_OK, 0.75m), (status.DoorOpen, status.Status, status.Credit));
            Assert.Equal(("38.5", UcbMachineStatus.READY, UcbMachineStatus.UNKNOWN), (status.Temperature, status.HealthStatus, status.MotionSensorStatus));
            Assert.Equal((UcbMachineStatus.READY, "A12"), (status.CashlessStatus, status.CashlessPendingSelection));
        }

        [Fact]
        public void SellReportsEachStatusAndCompletesOnAFinalOne()
        {
            var sell = new Sell(new object[] { "A1", 150 });
            var statuses = new List<UcbMachineStatus>();
            sell.SellStatusChanged += (sender, status) => statuses.Add(status);

            // OK02 is an intermediate status: it raises SellStatusChanged but leaves the command
            // incomplete, while OK03 ends the sale with 50 cents of credit and S4 as the secondary
            // status.
            Assert.False(sell.SetResponse(Encoding.ASCII.GetBytes("\u0002sell=OK02;150;S0\r\n")));
            Assert.False(sell.Completed);
            SellResult result = Reply<SellResult>(sell, "\u0002sell=OK03;50;S4\r\n");

            Assert.Equal(new[] { UcbMachineStatus.SELECTION_START_MOTOR_START_MOVING, UcbMachineStatus.SELECTION_OK }, statuses);
            Assert.Equal((UcbMachineStatus.SELECTION_OK, 0.50m, UcbMachineStatus.SELECTION_FAILED), (result.Status, result.Credit, result.SecondaryStatus));
        }

        [Fact]
        public void ListAndAcknowledgementRepliesAreParsed()
        {
            SlaveResult slaves = Reply<SlaveResult>(new Slaves(), "\u0002slaves=101\r\n");
            // Each digit of the slaves reply is one machine's flag, 1 for true and 0 for false.
            Assert.Equal((true, false, true), (slaves.SlaveMachine1, slaves.SlaveMachine2, slaves.SlaveMachine3));
            RevisionResult revision = Reply<RevisionResult>(new Revision(), "\u0002REV=VE1234-2.1\r\n");
            // The revision reply splits at the dash into machine id and firmware release.
            Assert.Equal(("VE1234", "2.1"), (revision.MachineId, revision.FirmwareRelease));

            // A bare reply acknowledges as OK, and ERR becomes Error.
            Assert.Equal("OK", Reply<UcbResponse>(new Escrow(), "\u0002\r\n").Response);
            Assert.Equal("OK", Reply<UcbResponse>(new Led(new object[] { "1" }), "\u0002\r\n").Response);
            Assert.Equal("Error", Reply<UcbResponse>(new MaxCredit(new object[] { 500 }), "\u0002ERR\r\n").Response);

            // Dex and Read replies end at ETX instead of CR LF, and Read joins several STX-led
            // segments with each STX removed.
            Assert.Equal("DEXDATA", Reply<UcbResponse>(new Dex(), "\u0002DEXDATA\u0003").Response);
            Assert.Equal("a=1b=2", Reply<UcbResponse>(new Read(), "\u0002a=1\u0002b=2\u0003").Response);
            Assert.Equal("A1,B2", Reply<UcbResponse>(new Disabled(), "\u0002disabled=A1,B2\r\n").Response);
            Assert.Equal("10", Reply<UcbResponse>(new Discount(), "\u0002discount=10\r\n").Response);
            Assert.Equal("1;2", Reply<EventsResult>(new Events(), "\u0002events=1;2\r\n").Response);
            Assert.Equal("A1,A2", Reply<UcbResponse>(new Sels(), "\u0002sels=A1,A2\r\n").Response);
            // Setting and key replies keep the value after the equals sign, with surrounding
            // spaces trimmed.
            Assert.Equal("38", Reply<UcbResponse>(new UcbSetting(new object[] { "temp", 38 }), "\u0002temp = 38\r\n").Response);
            Assert.Equal("OK", Reply<UcbResponse>(new Key(new object[] { "5" }), "\u0002key;5 = OK\r\n").Response);
        }

        [Fact]
        public void CommandWithoutReplyGivesNullAfterItsTimeout()
        {
            var command = new Disabled();

            // With no reply set, GetResult waits out the command's timeout, then returns null and
            // marks it timed out.
            Assert.Null(command.GetResult());
            Assert.True(command.TimedOut);
        }
    }
}
