/*
 * Picks which of a reader's two antennas can reach a card: it switches the antenna through the
 * reader's control library, then probes for a card over PC/SC. select opens the reader by serial
 * number, tries BACK first and FRONT second, and closes the reader however it exits. Each try
 * stops polling and turns RF off, then switches the antenna with a vendor command. It writes the
 * matching RF parameter block into the cached 128-byte dynamic parameters, restarts polling and
 * waits before probing. _switchAntenna and _setRFSettings share the cache, _abyTmpRFParam, so a
 * later write keeps the bytes an earlier one set.
 */
using System;
using System.Threading;

namespace AldaTo
{
    public  class CyviraRDRAntennaSelect
    {
        /// <summary>
        /// Cached 128-byte copy of the reader's dynamic RF parameters, read again by each select.
        /// Only bytes from offset 3 on are overwritten, so the leading bytes keep the values read
        /// from the reader.
        /// </summary>
        private byte[] _abyTmpRFParam;
        /// <summary>
        /// Used only by _testConnection to open PC/SC connections; set by the constructor.
        /// </summary>
        private ISCardManager _scard_manager;
        /// <summary>
        /// PC/SC reader name the card probe connects to; set by each select before any probe runs.
        /// </summary>
        private string _pcsc_reader_name;
        /// <summary>
        /// Serial number handed to RDR_OpenComm; set by each select.
        /// </summary>
        private string _reader_sn;

        public enum ANTENNA { FRONT, BACK, NONE};

        /// <summary>
        /// Overlays rf_params onto the cached parameters from offset 3 and writes the whole
        /// 128-byte block back. It reads the parameters from the reader first only when the cache
        /// is empty. A 32-byte block such as sa_params fills offsets 3 to 34; a block longer than
        /// 125 bytes would run past the cache and throw IndexOutOfRangeException. Returns true once
        /// the write call returns; native failures arrive as CyviraRDRException.
        /// </summary>
        private bool _setRFSettings(byte[] rf_params)
        {
            bool sts = false;
            try
            {
                if (_abyTmpRFParam == null)
                {
                    _abyTmpRFParam = CyviraRDRControl.RDR_GetDynamicRFParams();
                    if (_abyTmpRFParam.Length != 128)
                    {
                        _abyTmpRFParam = null;
                        return false;
                    }
                }

                int s = 3;
                foreach (byte p in rf_params)
                {
                    _abyTmpRFParam[s] = p;
                    s++;
                }
                CyviraRDRControl.RDR_SetDynamicRFParams(_abyTmpRFParam);
                sts = true;
            }
            catch (CyviraRDRException)
            {
                throw;
            }
            return sts;
        }

        /// <summary>
        /// Sends the switch command with byte 7 set for the chosen antenna. Only if bytes 8 and 9
        /// of the reply are 0x90 and 0x00 does it overlay that antenna's RF block at offset 3 and
        /// write the parameters back, as _setRFSettings does. Other status bytes return false and
        /// leave the reader's RF parameters untouched. For NONE, byte 7 keeps the value from the
        /// previous call and rf_params stays empty, so the cached block is written back unchanged.
        /// </summary>
        private bool _switchAntenna(ANTENNA antenna)
        {
            byte[] rf_params = new byte[0];
            bool sts = false;
            try
            {
                if (antenna == ANTENNA.FRONT)
                {
                    bySwitchCmd[7] = 0x00;
                    rf_params = ba_params;
                }
                else if (antenna == ANTENNA.BACK)
                {
                    bySwitchCmd[7] = 0x01;
                    rf_params = d_sa_params;
                }

                byte[] res = CyviraRDRControl.RDR_SendCommand(111, 0, bySwitchCmd);
                // RDR_SendCommand returns its full 254-byte buffer whenever it returns, so the
                // length test holds and the two status bytes alone decide.
                if (res.Length > 9 && res[8] == 0x90 && res[9] == 0x00)
                {
                    if (_abyTmpRFParam == null)
                    {
                        _abyTmpRFParam = CyviraRDRControl.RDR_GetDynamicRFParams();
                        if (_abyTmpRFParam.Length != 128)
                        {
                            _abyTmpRFParam = null;
                            return false;
                        }
                    }

                    int s = 3;
                    foreach (byte p in rf_params)
                    {
                        _abyTmpRFParam[s] = p;
                        s++;
                    }
                    CyviraRDRControl.RDR_SetDynamicRFParams(_abyTmpRFParam);
                    sts = true;
                }

            }
            catch (CyviraRDRException)
            {
                throw;
            }
            return sts;
        }

        /// <summary>
        /// Probes for a card by opening a shared PC/SC connection and reading its status; a
        /// non-empty ATR counts as success. Any exception, such as a failed connect when no card
        /// answers, is swallowed and yields false. A connection that did open is closed first. Both
        /// disconnect paths use Leave, so the card is not reset.
        /// </summary>
        private bool _testConnection()
        {
            bool sts = false;
            SCardConnection conn = null;
            try
            {
                conn = _scard_manager.CreateConnection(_pcsc_reader_name);
                conn.Connect(SHARE.Shared, PROTOCOL.T0orT1);
                string[] readerName;
                STATE state;
                PROTOCOL protocol;
                byte[] atr = conn.GetStatus(out readerName, out state, out protocol);
                if (atr.Length > 0)
                {
                    sts = true;
                }

                conn.Disconnect(DISCONNECT.Leave);
            }
            catch
            {
                // Disconnect only if Connect got as far as storing a handle; Disconnect also does
                // nothing on its own when no handle is held.
                if ((conn != null) && (conn.Connected))
                {
                    conn.Disconnect(DISCONNECT.Leave);
                }
            }
            return sts;
        }

        /// <summary>
        /// Eight-byte switch command; _switchAntenna sets byte 7 before each send, so the array
        /// keeps the last antenna chosen.
        /// </summary>
        byte[] bySwitchCmd = new byte[] 
        {
                0xFF, 0x00, 0x00, 0x00,
                0x03, 0x13, 0x15, 0x00
        };
        /// <summary>
        /// RF block written for FRONT by _switchAntenna; its 32 bytes land at offsets 3 to 34 of
        /// the cached parameters.
        /// </summary>
        byte[] ba_params = new byte[]
        {
                0x3f, 0x88, 0x73,
                0x3f, 0x80, 0x53,
                0x3f, 0x80, 0x33,
                0x3f, 0x80, 0x13,
                0x3f, 0x88, 0x73,
                0x14, 0x18,
                0x3f, 0x80, 0x53,
                0x14, 0x18,
                0x3f, 0x80, 0x33,
                0x14, 0x18,
                0x3f, 0x80, 0x13,
                0x14, 0x18,
        };
        /// <summary>
        /// RF block written for BACK during the switch, before the probe runs.
        /// </summary>
        byte[] d_sa_params = new byte[]
        {
                0x07, 0xf8, 0x73,
                0x07, 0xf0, 0x53,
                0x07, 0xf0, 0x33,
                0x07, 0xf0, 0x13,
                0x07, 0xf8, 0x73,
                0x05, 0x18,
                0x07, 0xf0, 0x53,
                0x05, 0x18,
                0x07, 0xf0, 0x33,
                0x05, 0x18,
                0x07, 0xf0, 0x13,
                0x05, 0x18,
        };
        /// <summary>
        /// RF block that select writes after the BACK probe finds a card, replacing d_sa_params at
        /// the same offsets.
        /// </summary>
        byte[] sa_params = new byte[]
        {
                0x0A, 0x88, 0x73,
                0x0A, 0x80, 0x53,
                0x0A, 0x80, 0x33,
                0x0A, 0x80, 0x13,
                0x0A, 0x88, 0x73,
                0x05, 0x18,
                0x0A, 0x80, 0x53,
                0x05, 0x18,
                0x0A, 0x80, 0x33,
                0x05, 0x18,
                0x0A, 0x80, 0x13,
                0x05, 0x18,
        };

        public CyviraRDRAntennaSelect(ISCardManager scard_manager)
        {
            _scard_manager = scard_manager;
        }

        /// <summary>
        /// Clears the cache so that the first write in this call reads fresh parameters from the
        /// reader. RDR_OpenComm throws FormatException unless reader_sn encodes to exactly
        /// MAX_SERIAL_NUMBER ASCII bytes. Returns BACK or FRONT for the first antenna whose probe
        /// finds a card, or NONE when neither does. Exceptions from the reader calls propagate
        /// after the reader is closed.
        /// </summary>
        public ANTENNA select(string reader_sn, string pcsc_reader_name)
        {
            _reader_sn = reader_sn;
            _pcsc_reader_name = pcsc_reader_name;
            _abyTmpRFParam = null;

            try
            {
                CyviraRDRControl.RDR_OpenComm(_reader_sn);
                // Polling is stopped and RF turned off before each parameter change, and polling
                // is restarted afterwards.
                CyviraRDRControl.RDR_StopPolling();
                CyviraRDRControl.RDR_SetRF(false);

                ANTENNA antenna;
                antenna = ANTENNA.BACK;
                _switchAntenna(antenna);
                CyviraRDRControl.RDR_StartPolling();

                // Half a second of polling on the new antenna passes before the PC/SC probe looks
                // for a card.
                System.Threading.Thread.Sleep(500);

                if (_testConnection() == true)
                {
                    CyviraRDRControl.RDR_StopPolling();
                    CyviraRDRControl.RDR_SetRF(false);
                    // The cache still holds what the switch wrote, so this write changes only
                    // offsets 3 to 34, from d_sa_params to sa_params.
                    _setRFSettings(sa_params);
                    CyviraRDRControl.RDR_StartPolling();
                    return antenna;
                }

                CyviraRDRControl.RDR_StopPolling();
                CyviraRDRControl.RDR_SetRF(false);

                antenna = ANTENNA.FRONT;
                _switchAntenna(antenna);
                CyviraRDRControl.RDR_StartPolling();

                System.Threading.Thread.Sleep(500);

                if (_testConnection() == true)
                {
                    // FRONT keeps ba_params from the switch; no second parameter write follows.
                    return antenna;
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the early returns and rethrown exceptions.
                // RDR_CloseComm ignores the native result, so it cannot replace an exception
                // already in flight.
                CyviraRDRControl.RDR_CloseComm();
            }

            return ANTENNA.NONE;
        }
    }
}
