/*
 * Exercises SCardManager and SCardConnection with "Reader B" holding a card whose ATR is Atr and
 * "Reader A" empty. xUnit builds a new instance for each test, so every test gets its own manager,
 * and Dispose releases its context afterwards. The tests cover context lifetime, listing,
 * connecting, control codes, transactions, and status waits, including a card inserted and a
 * cancel, both from another thread.
 */
using System;
using System.IO;
using System.Threading;
using AldaTo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Same xUnit collection as the other classes that call StandIn.Settings, so these tests never
    /// run alongside them.
    /// </summary>
    [Collection("Stand-in")]
    public class SCardTests : IDisposable
    {
        /// <summary>
        /// This hex ATR is 40 characters long, which is 20 bytes.
        /// </summary>
        private const string Atr = "3B8F8001804F0CA000000306030001000000006A";
        private readonly SCardManager m_manager = new SCardManager();

        public SCardTests()
        {
            StandIn.Settings("Reader B", Atr, "Reader A", "");
        }

        public void Dispose()
        {
            m_manager.ReleaseContext();
        }

        /// <summary>
        /// Fails the test unless the action throws SCardException, and returns that exception's
        /// code for comparison.
        /// </summary>
        private static long ErrCode(Action action)
        {
            return Assert.Throws<SCardException>(action).ErrCode;
        }

        [Fact]
        public void EstablishesAndReleasesContext()
        {
            // Before EstablishContext, the manager has no valid handle. A second ReleaseContext
            // does not throw, and afterwards the handle is invalid again.
            Assert.Equal(SCardException.SCARD_E_INVALID_HANDLE, ErrCode(() => m_manager.ListReaders()));
            m_manager.EstablishContext(SCOPE.User);
            m_manager.ListReaders();
            m_manager.ReleaseContext();
            m_manager.ReleaseContext();
            Assert.Equal(SCardException.SCARD_E_INVALID_HANDLE, ErrCode(() => m_manager.ListReaders()));
        }

        [Fact]
        public void ListsReadersSorted()
        {
            m_manager.EstablishContext(SCOPE.System);
            // The readers were configured B first, but they come back sorted by name.
            Assert.Equal(new[] { "Reader A", "Reader B" }, m_manager.ListReaders());
            StandIn.Settings();
            // With no readers configured, ListReaders throws SCARD_E_NO_READERS_AVAILABLE instead
            // of returning an empty array.
            Assert.Equal(SCardException.SCARD_E_NO_READERS_AVAILABLE, ErrCode(() => m_manager.ListReaders()));
        }

        [Fact]
        public void ConnectsReadsStatusTransmitsAndDisconnects()
        {
            m_manager.EstablishContext(SCOPE.User);
            SCardConnection conn = m_manager.CreateConnection("Reader B");
            conn.Connect(SHARE.Shared, PROTOCOL.T0orT1);
            Assert.True(conn.Connected);

            byte[] atr = conn.GetStatus(out string[] readers, out STATE state, out PROTOCOL protocol);
            Assert.Equal(Atr, Convert.ToHexString(atr));
            Assert.Equal(new[] { "Reader B" }, readers);
            Assert.Equal(STATE.SCARD_SPECIFIC, state);
            // Asking for T0orT1 settles on T0 for this card.
            Assert.Equal(PROTOCOL.T0, protocol);

            byte[] command = { 0x00, 0xA4, 0x04, 0x00, 0x02, 0x3F, 0x00 };
            // The SELECT command carries Lc 02 and data 3F00, and the answer is that data followed
            // by 9000, which is 4 bytes. TransmitEx with room for 4 bytes succeeds, while room for
            // 3 throws SCARD_E_INSUFFICIENT_BUFFER.
            Assert.Equal(new byte[] { 0x3F, 0x00, 0x90, 0x00 }, conn.Transmit(command, (uint)command.Length));
            Assert.Equal(new byte[] { 0x3F, 0x00, 0x90, 0x00 }, conn.TransmitEx(command, (uint)command.Length, 4));
            Assert.Equal(SCardException.SCARD_E_INSUFFICIENT_BUFFER, ErrCode(() => conn.TransmitEx(command, (uint)command.Length, 3)));

            // Transmit follows the protocol that Reconnect chose.
            conn.Reconnect(SHARE.Exclusive, PROTOCOL.T1, DISCONNECT.Reset);
            conn.GetStatus(out readers, out state, out protocol);
            Assert.Equal(PROTOCOL.T1, protocol);
            // A length of 4 sends only the header 00 A4 04 00, and the answer is 9000 with no
            // data.
            Assert.Equal(new byte[] { 0x90, 0x00 }, conn.Transmit(command, 4));

            conn.Disconnect(DISCONNECT.Leave);
            Assert.False(conn.Connected);
            // After Disconnect the handle is invalid, so any call on the connection fails.
            Assert.Equal(SCardException.SCARD_E_INVALID_HANDLE, ErrCode(() => conn.BeginTransaction()));
        }

        [Fact]
        public void RefusesUnknownReaderEmptyReaderAndSharingViolation()
        {
            m_manager.EstablishContext(SCOPE.User);
            Assert.Equal(SCardException.SCARD_E_UNKNOWN_READER,
                ErrCode(() => m_manager.CreateConnection("Reader C").Connect(SHARE.Shared, PROTOCOL.T0orT1)));
            SCardException empty = Assert.Throws<SCardException>(
                () => m_manager.CreateConnection("Reader A").Connect(SHARE.Shared, PROTOCOL.T0orT1));
            Assert.Equal(SCardException.SCARD_E_NO_SMARTCARD, empty.ErrCode);
            // ProgramTests looks for this exact text by its "no Smart Card" part.
            Assert.Equal("The operation requires a Smart Card, but no Smart Card is currently in the device.", empty.Message);

            SCardConnection exclusive = m_manager.CreateConnection("Reader B");
            // While this exclusive connection is held, a shared connect to the same reader fails.
            exclusive.Connect(SHARE.Exclusive, PROTOCOL.T0orT1);
            Assert.Equal(SCardException.SCARD_E_SHARING_VIOLATION,
                ErrCode(() => m_manager.CreateConnection("Reader B").Connect(SHARE.Shared, PROTOCOL.T0orT1)));
        }

        [Fact]
        public void SendsControlCodeOnDirectConnection()
        {
            m_manager.EstablishContext(SCOPE.User);
            SCardConnection conn = m_manager.CreateConnection("Reader A");
            // Direct sharing with an Undefined protocol connects even though Reader A has no card.
            // Control echoes the input when the output buffer is 16 bytes, and returns null when
            // it is 0.
            conn.Connect(SHARE.Direct, PROTOCOL.Undefined);
            byte[] input = { 1, 2, 3 };
            Assert.Equal(input, conn.Control(0x313520, input, 3, 16));
            Assert.Null(conn.Control(0x313520, input, 3, 0));
        }

        [Fact]
        public void HoldsCardInTransaction()
        {
            m_manager.EstablishContext(SCOPE.User);
            SCardConnection first = m_manager.CreateConnection("Reader B");
            SCardConnection second = m_manager.CreateConnection("Reader B");
            first.Connect(SHARE.Shared, PROTOCOL.T0orT1);
            second.Connect(SHARE.Shared, PROTOCOL.T0orT1);

            first.BeginTransaction();
            // While the first connection holds a transaction, the second cannot begin one. After
            // the first ends it, the second can. Ending a transaction the first no longer holds
            // gives SCARD_E_NOT_TRANSACTED.
            Assert.Equal(SCardException.SCARD_E_SHARING_VIOLATION, ErrCode(() => second.BeginTransaction()));
            first.EndTransaction(DISCONNECT.Leave);
            second.BeginTransaction();
            second.EndTransaction(DISCONNECT.Leave);
            Assert.Equal(SCardException.SCARD_E_NOT_TRANSACTED, ErrCode(() => first.EndTransaction(DISCONNECT.Leave)));
        }

        [Fact]
        public void WaitsForStatusChange()
        {
            m_manager.EstablishContext(SCOPE.User);
            // Each rgbAtr holds 36 bytes, and cbAtr tells how many were filled: 20 for Atr, and 2
            // for the "3B00" card inserted later.
            SCARD_READERSTATE[] states =
            {
                new SCARD_READERSTATE { szReader = "Reader A", rgbAtr = new byte[36] },
                new SCARD_READERSTATE { szReader = "Reader B", rgbAtr = new byte[36] },
                new SCARD_READERSTATE { szReader = "Reader C", rgbAtr = new byte[36] },
            };
            const uint changed = (uint)SCARD_STATE.SCARD_STATE_CHANGED;

            // The current states start at zero, so the first call returns 0 at once with every
            // state flagged CHANGED. The unknown reader C gets SCARD_STATE_UNKNOWN instead of an
            // error.
            Assert.Equal(0, m_manager.GetStatusChange(1000, states));
            Assert.Equal((uint)SCARD_STATE.SCARD_STATE_EMPTY | changed, states[0].dwEventState);
            Assert.Equal((uint)SCARD_STATE.SCARD_STATE_PRESENT | changed, states[1].dwEventState);
            Assert.Equal(Atr, Convert.ToHexString(states[1].rgbAtr, 0, (int)states[1].cbAtr));
            Assert.Equal((uint)SCARD_STATE.SCARD_STATE_UNKNOWN | changed, states[2].dwEventState);

            // Copying each event state into the current state marks it as known. The next call
            // therefore has nothing to report and returns SCARD_E_TIMEOUT as a value, not as an
            // exception.
            for (int i = 0; i < states.Length; i++)
            {
                states[i].dwCurrentState = states[i].dwEventState;
            }
            Assert.Equal(SCardException.SCARD_E_TIMEOUT, m_manager.GetStatusChange(100, states));

            // A card put in while the call waits.
            Thread insert = new Thread(() =>
            {
                // The delay lets the main thread enter its wait before the card appears.
                Thread.Sleep(200);
                // Writing "3B00" to the file named after Reader A puts a card with a two-byte ATR
                // into that reader.
                File.WriteAllText(Path.Combine(StandIn.Dir, "Reader A"), "3B00");
            });
            insert.Start();
            // The 5000 ms only bounds the wait, which returns as soon as the insertion is seen.
            Assert.Equal(0, m_manager.GetStatusChange(5000, states));
            insert.Join();
            Assert.Equal((uint)SCARD_STATE.SCARD_STATE_PRESENT | changed, states[0].dwEventState);
            Assert.Equal(2u, states[0].cbAtr);
        }

        [Fact]
        public void CancelsWaitFromAnotherThread()
        {
            m_manager.EstablishContext(SCOPE.User);
            SCARD_READERSTATE[] states =
            {
                new SCARD_READERSTATE { szReader = "Reader A", rgbAtr = new byte[36],
                    dwCurrentState = (uint)SCARD_STATE.SCARD_STATE_EMPTY },
            };
            Thread cancel = new Thread(() =>
            {
                Thread.Sleep(300);
                m_manager.Cancel();
            });
            cancel.Start();
            // Reader A stays empty, matching its dwCurrentState, so nothing is reported until
            // Cancel from the other thread makes the call throw SCARD_E_CANCELLED. A timeout, by
            // contrast, came back as a return value.
            Assert.Equal(SCardException.SCARD_E_CANCELLED, ErrCode(() => m_manager.GetStatusChange(-1, states)));
            cancel.Join();
        }
    }
}
