using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;

using SMUtilities;

namespace AutoLoader
{
    #region Internal Muxer Class
    // File scope stream muxer
    internal class ALStreamMuxer
    {
        // Delegate methods for class events   
        public delegate void ALStreamMuxerNewIncomingStreamHandler( ALStreamMuxer muxer, ALStream stream );
        private ALStreamMuxerNewIncomingStreamHandler m_ALStreamMuxerNewIncomingStreamEvent;
        /// <summary>
        /// The Synchronized add and remove accessors lock this instance, which is the same monitor
        /// _SelfDestruct takes with lock(this).
        /// </summary>
        public event ALStreamMuxerNewIncomingStreamHandler ALStreamMuxerNewIncomingStreamEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_ALStreamMuxerNewIncomingStreamEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_ALStreamMuxerNewIncomingStreamEvent -= value; }
        } // event ALStreamMuxerNewIncomingStreamEvent

        public delegate void ALStreamMuxerStreamClosingHandler(ALStreamMuxer muxer, ALStream stream);
        private ALStreamMuxerStreamClosingHandler m_ALStreamMuxerStreamClosingEvent;
        public event ALStreamMuxerStreamClosingHandler ALStreamMuxerStreamClosingEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_ALStreamMuxerStreamClosingEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_ALStreamMuxerStreamClosingEvent -= value; }
        } // event ALStreamMuxerStreamClosingEvent

        public delegate void ALStreamMuxerInterruptedHandler( ALStreamMuxer muxer );
        private ALStreamMuxerInterruptedHandler m_ALStreamMuxerInterruptedEvent;
        public event ALStreamMuxerInterruptedHandler ALStreamMuxerInterruptedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_ALStreamMuxerInterruptedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_ALStreamMuxerInterruptedEvent -= value; }
        } // event ALStreamMuxerInterruptedEvent
        
        #region Structs
        // MUXING PROTOCOL - struct that represents a key tuple which is definitive for a stream
        private struct ALMuxInitializer
        {
            /// <summary>
            /// Marshalled in declaration order and in the host's byte order, 8 bytes in all, so
            /// both peers must share this layout and endianness.
            /// </summary>
            public uint concurrentStreams;
            public uint streamIDMax;
            public ALMuxInitializer( uint c, uint s ) { concurrentStreams = c; streamIDMax = s; }
        } // ALMuxInitializer

        // MUXING PROTOCOL - Each piece begins with a byte-buffer representation of
        // this structure to identify which stream the data is associated with, and to
        // identify how much data to read
        private struct ALMuxedChunkHeader
        {
            /// <summary>
            /// Uses the same 8-byte host-order layout. A chunkSize of zero or more is the count of
            /// body bytes that follow, and a negative value is a command from ALStreamCommands with
            /// no body read after it.
            /// </summary>
            public uint streamID;
            public int chunkSize;
            public ALMuxedChunkHeader( uint s, int c ) { streamID = s; chunkSize = c; }
        } // ALMuxedChunkHeader
        #endregion Structs

        #region Enums
        // MUXING PROTOCOL - This enum defines some special mux-related commands
        // that will have magic meanings on the muxing protocol over the underlying
        // transmission medium
        private enum ALStreamCommands
        {
            ALStreamLocalClose = -1,
            /// <summary>
            /// Sent in place of a chunk size when a stream's down pipe has closed. The receiver
            /// then unregisters that stream and closes it.
            /// </summary>
            ALStreamRemoteClose = -2
        } // enum ALStreamCommands
        #endregion Enums

        // Ruled for MUTUAL EXCLUSION (duplex lock) on the underlying I/O medium
        private EventWaitHandle _underlyingMediumLock = new EventWaitHandle( false,
                                                                             EventResetMode.AutoReset );

        // Class variables
        private ISecurityProvider _securityProvider;
        /// <summary>
        /// Holds streams made locally by NewStreamWithName, keyed by ids from our own range.
        /// </summary>
        private Dictionary<uint,ALStream> _downStreamsByID;
        /// <summary>
        /// Holds streams opened by the peer, keyed by ids from the peer's range. While the two
        /// ranges are disjoint, an id sits in at most one of these maps.
        /// </summary>
        private Dictionary<uint,ALStream> _upStreamsByID;

        /// <summary>
        /// The handshake sets this range, and the check on new incoming ids treats both ends as
        /// inclusive.
        /// </summary>
        private uint _myStreamIDMin;
        private uint _myStreamIDMax;
        /// <summary>
        /// The point where the next free-id scan begins; it wraps back to _myStreamIDMin once it
        /// reaches _myStreamIDMax.
        /// </summary>
        private uint _myStreamIDNext;
        
        private byte[] _downBuffer;
        private int _downBufferSize;
        private byte[] _upBuffer;
        private int _upBufferSize;
        private byte[] _headerBuffer;
        /// <summary>
        /// Counts how many bytes of the current header have arrived; _ObserveUpwardOnce resets it
        /// for each new header.
        /// </summary>
        private int _headerBufferOffset;
        
        /// <summary>
        /// Set once by _SelfDestruct and never cleared. RemoveStream and the service threads read
        /// it without a lock.
        /// </summary>
        private bool _interrupted;
        
        // MUXING PROTOCOL - Constructor
        public ALStreamMuxer( ISecurityProvider securityProvider )
        {            
            // Initialize data structures
            _downStreamsByID = new Dictionary<uint,ALStream>();
            _upStreamsByID = new Dictionary<uint,ALStream>();

            _securityProvider = securityProvider;
        } // constructor
        
        // Accessors
        public ISecurityProvider SecurityProvider
        {
            get { return _securityProvider; }
            set { _securityProvider = value; }
        } // SecurityProvider

        #region Public Methods
        /// <summary>
        /// Muxing protocol
        /// </summary>
        /// <param name="master">muxer is master</param>
        /// <returns>success</returns>
        public bool StartAsMaster( bool master )
        {            
            // Create a mux initializer and hand it to the slave muxer
            bool muxerInitialized = false;
            // The header read loop starts only after the handshake succeeds. On failure the
            // buffers stay unallocated and nothing is read.
            if ( _DoMuxerInitializationAsMaster( master ) )
            {
                muxerInitialized = true;
                // Allocate buffers
                _upBufferSize = 1000000;
                _upBuffer = new byte[ _upBufferSize ];
                _downBufferSize = 1000000;
                _downBuffer = new byte[ _downBufferSize ];
                // Start as master (upstream only)
                _ObserveUpwardOnce();
            } // if
            return muxerInitialized;
        } // StartAsMaster


        /// <summary>
        /// Spawn a new stream
        /// </summary>
        /// <param name="name">passed to ALStream's constructor</param>
        /// <returns>new ALStream</returns>
        public ALStream NewStreamWithName( string name )
        {
            ALStream newStream = null;

            // Register the new stream
            lock ( _downStreamsByID )
            {
                // Find a free stream id to use
                long streamID = -1;
                // Only ids from _myStreamIDNext up to, but not including, _myStreamIDMax are
                // tried. streamID is a long, so the -1 sentinel cannot clash with any uint id.
                for ( UInt32 i = _myStreamIDNext; i < _myStreamIDMax; i++ )
                {
                    if ( !_downStreamsByID.ContainsKey( i ) )
                    {
                        streamID = i;
                        break;
                    } // if strem id is unused
                } // for
                // Advances by one whichever id was picked, and returns to the bottom of the range
                // at the top.
                _myStreamIDNext = (( _myStreamIDNext == _myStreamIDMax ) ? _myStreamIDMin : _myStreamIDNext + 1);
                
                // Out of stream ids?
                if ( -1 == streamID )
                {
                    SMLogging.Log("AutoLoader is out of stream ids");
                    return null;
                } // if

                // Log the new stream
                SMLogging.LogV("Reserved new locally-initiated stream %u", streamID);

                // New streams are initiated locally (downstream=TRUE)
                // Create the new stream
                newStream = new ALStream((uint)streamID, name);
                // Registered before its service thread starts, so that thread's final
                // _GetStreamWithID lookup finds it.
                _downStreamsByID[ (uint)streamID ] = newStream;
            } // lock(_downStreamsByID)

            // Begin servicing the stream
            _BeginServicingIncomingStream( newStream );

            return newStream;
        } // NewStreamWithName
        
        /// <summary>
        /// Close a stream
        /// </summary>
        /// <param name="stream">stream to close</param>
        public void RemoveStream( ALStream stream )
        {
            // Does nothing once interrupted, because _SelfDestruct has already closed every
            // stream. Otherwise the close reaches the peer through this stream's service thread,
            // whose read loop on _DownStream is followed by the close header.
            if ( _interrupted ) return;
            stream._DownStream.Close();
        } // RemoveStream
        
        /// <summary>
        /// Called by client/server (ServerModeRouter) when the connection fails
        /// ie for the local endpoint to close the connection internally with no external request
        /// cleanup & free all memory
        /// </summary>
        public void _SelfDestruct()
        {
            // Only do this once
            lock (this)
            {
                // Only the first caller gets past this point, so the teardown and the interrupted
                // event run once per muxer.
                if ( !_interrupted )
                {
                    _interrupted = true;
                }
                else
                {
                	return;
                }
            }
                
                // Both pipes of every stream are closed, read side first, so no service thread is
                // left waiting on them.
                lock (_upStreamsByID)
                {
                    foreach (uint id in _upStreamsByID.Keys)
                    {
                        // Self Destruct Upstream
                        SMLogging.LogV("Preemptively closing (up): {0}", id);
                        ALStream stream = _upStreamsByID[id];
                        stream._DownStream._CloseRead();
                        stream._DownStream.Close();
                        stream._UpStream._CloseRead();
                        stream._UpStream.Close();
                    } // foreach
                    _upStreamsByID.Clear();
                } // lock(_upStreamsByID)
                
                lock (_downStreamsByID)
                {
                    foreach (uint id in _downStreamsByID.Keys)
                    {
                        // Self Destruct Downstream
                        SMLogging.LogV("Preemptively closing (down): {0}", id);
                        ALStream stream = (ALStream)(_downStreamsByID[id]);
                        // Close Stream
                        stream._DownStream._CloseRead();
                        stream._DownStream.Close();
                        stream._UpStream._CloseRead();
                        stream._UpStream.Close();
                    }
                    // Both maps end up empty, so a service thread that is still finishing finds no
                    // entry and sends no close header.
                    _downStreamsByID.Clear();
                } // lock(_downStreamsByID)
                
                // Handle events
                if ( m_ALStreamMuxerInterruptedEvent != null )
                    m_ALStreamMuxerInterruptedEvent( this );
        } // _SelfDestruct
        #endregion Public Methods

        // MUXING PROTOCOL - upstream operations; allows the remote one to add a new stream
        /// <summary>
        /// Muxing protocol:
        /// upstream ops: read incoming chunk from source; add muxer header, send muxer header
        /// </summary>
        /// <param name="header"></param>
        private void _ServiceUpstream( ALMuxedChunkHeader header )
        {            
            // Determine whether the stream already exists
            uint streamId = header.streamID;
            // This is set by _GetStreamWithID; true means the id was found among the locally
            // created streams.
            bool isDownStream = false; // this is an up stream
            // Retrieve remote stream if possible
            ALStream stream = _GetStreamWithID( header.streamID, out isDownStream );
            
            // Is this a null stream?
            bool streamIsDirect = ((stream != null) ? stream.Mode == ALStreamMode.ALStreamModeDirect : false);

            // A remote close command
            if ((int)ALStreamCommands.ALStreamRemoteClose == header.chunkSize)
            {
                // A close for an id that neither map holds means the two sides disagree about open
                // streams, so the whole muxer is torn down and no further header read is started.
                if (null == stream)
                {
                    SMLogging.Log("^^^ X [{0},{1}] unknown stream", header.streamID, (null == stream) ? "?" : streamIsDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                } // If stream is null
                // Notification
                if (m_ALStreamMuxerStreamClosingEvent != null)
                    m_ALStreamMuxerStreamClosingEvent(this, stream);
                
                // Debug
                SMLogging.LogV("^^^ X [{0},{1}] {2} stream closing", header.streamID, streamIsDirect ? "d" : "i", isDownStream ? "outgoing" : "incoming");
                
                // Remove local references
                lock ( _upStreamsByID )
                {
                    if (_upStreamsByID.ContainsKey(streamId))
                        _upStreamsByID.Remove(streamId);
                }

                lock ( _downStreamsByID )
                {
                    if ( _downStreamsByID.ContainsKey( streamId ) )
                        _downStreamsByID.Remove( streamId );
                }

                // Close both I/O streams, once the stream is unregistered: its service thread
                // then sends no close back
                stream._UpStream.Close();
                stream._DownStream.Close();
                // A close header carries no body, so only its header bytes are counted.
                stream._AddMuxerOverheadBytes((UInt64)Marshal.SizeOf( header ));

            } // if stream is to be closed
            else
            {               
                /////////////////////////////
                //     START READ OUTER    //
                /////////////////////////////
                // The client may request a new streamID for a stream,
                // but we must guarantee that new remote streams don't collide with local ones
                if ( null == stream )
                {                    
                    // Check the remote stream id for collisions with this client's range of streams
                    if ( ( header.streamID >= _myStreamIDMin ) && ( header.streamID <= _myStreamIDMax ) )
                    {
                        // Remote stream ID range collides with ours;  This should never happen
                        SMLogging.Log("New incoming stream {0} collides with local range {1}-{2}",
                            header.streamID, _myStreamIDMin, _myStreamIDMax);
                        // An id inside our own range would mean the handshake ranges overlap, so
                        // the muxer is torn down instead of accepting the stream.
                        _SelfDestruct();
                        return;
                    }

                    // Create upstream to associate with this download stream
                    stream = new ALStream( header.streamID, "Incoming stream" );
                    // Register the upstream
                    lock ( _upStreamsByID )
                    {
                        // Registered before its service thread starts and before subscribers are
                        // told, so lookups by id already succeed for them.
                        _upStreamsByID[ header.streamID ] = stream;
                    }

                    // Log the new incoming downstream
                    SMLogging.LogV("^^^ * [{0},{1}] new incoming stream",
                        header.streamID, streamIsDirect ? "d" : "i");
                    
                    // Begin servicing the stream
                    _BeginServicingIncomingStream( stream );

                    // Notify delegate
                    if ( m_ALStreamMuxerNewIncomingStreamEvent != null )
                        m_ALStreamMuxerNewIncomingStreamEvent( this, stream );
                } // if stream is new, register it
                /////////////////////////////
                //     END READ OUTER      //
                /////////////////////////////
                    
                // MUXING READ  // MUXING READ  // MUXING READ // MUXING READ
                // This avoids out-of-capacity crashes by feeding it into the upclient in max-size chunks
                // MUXING READ  // MUXING READ  // MUXING READ // MUXING READ
                int bytesServiced = 0;
                // A chunkSize of zero reads nothing but still counts the header below.
                while ( bytesServiced < header.chunkSize )
                {
                    int bytesToService = ( ( header.chunkSize - bytesServiced ) > _upBufferSize ) ?
                        _upBufferSize : ( header.chunkSize - bytesServiced );

                    // Read from the underlying medium
                    byte[] bytes;
                    // This is a blocking read of exactly bytesToService bytes. A failure tears
                    // down the muxer and leaves no header read armed.
                    if ( ( bytes = _ReadFromUnderlyingMedium( bytesToService ) ) == null )
                    {
                        SMLogging.Log("^^^ V [{0},{1}] Fail (upstream)", header.streamID, streamIsDirect ? "d" : "i");
                        // FAILED
                        _SelfDestruct();
                        return;
                    } // if
                    SMLogging.LogV("^^^ V [{0},{1}] read {2}b of {3}b chunk data",
                        header.streamID, streamIsDirect ? "d" : "i", bytesToService, header.chunkSize);
                    
                    // Service this bit
                    bytesServiced += bytesToService;
                    // Write to the stream
                    stream._UpStream.Write( ref bytes, 0, bytesToService );
                    SMLogging.LogV("^^^ ^ [{0},{1}] wrote {2}b of {3}b chunk data",
                        header.streamID, streamIsDirect ? "d" : "i", bytesToService, header.chunkSize);
                } // while read incoming chunk

                // These counts are updated only after the whole body has been passed on. The next
                // header read is armed after this, once the body is fully consumed, so headers and
                // bodies never interleave on the read side.
                stream._AddMuxerOverheadBytes((UInt64)Marshal.SizeOf( header ));
                stream._AddRawBytesRead((UInt64)header.chunkSize);
            } // else

            // Start another round of observations
            _ObserveUpwardOnce();

        } // _ServiceUpstream
        
        #region Service
        // Called by new downstream spawner
        /// <summary>
        /// Muxing protocol:
        /// 1) perform muxer initialization
        /// 2) create stream representation
        /// 3) create individual thread for servicing threads
        /// </summary>
        /// <param name="stream"></param>
        private void _BeginServicingIncomingStream( ALStream stream )
        {
            // Service / Dispatch thread
            Thread serviceThread = new Thread( new ParameterizedThreadStart(_ServiceIncomingStream) );
            // There is one thread per stream, named by its id. It is a foreground thread by
            // default, so it keeps the process alive until its read loop ends.
            serviceThread.Name = String.Format("{0}", stream._StreamID);
            serviceThread.Start( stream );
        } // _BeginServicingIncomingStream
        
        // Entry point for each individual service thread, each of which represents a single stream
        // Dispatcher:  Stream -> Muxer -> Underlying medium -> Remote Muxer -> Remote Stream
        /// <summary>
        /// Muxing protocol:
        /// 1) dequeue potential incoming chunk; submit mux header, submit chunk data
        /// </summary>
        /// <param name="theObject"></param>
        private void _ServiceIncomingStream( object theObject )
        {            
            // Convert to a streaminglayerpiece
            ALStream stream = (ALStream)theObject;
            uint streamID = stream._StreamID;
            SMLogging.LogV("Service thread for {0} has started...", streamID);

            // Debug
            bool streamIsDirect = stream.Mode == ALStreamMode.ALStreamModeDirect;
            
            // MUXING DOWNLOAD // MUXING DOWNLOAD // MUXING DOWNLOAD // MUXING DOWNLOAD
            // Read data from the stream and dispatch it over the SecurityProvider
            int size = 4;
            // The local framing on _DownStream is a 4-byte length in host byte order followed by
            // that many bytes. For example, on a little-endian host "03 00 00 00 aa bb cc" is one
            // 3-byte chunk.
            byte[] chunkSize = new byte[size]; // [ chunkSize(4) | chunk ] 
            // Reused for every chunk; it grows to the largest chunk seen and never shrinks.
            byte[] chunkData = new byte[16384];
            while ( stream._DownStream.Read( ref chunkSize, 0, size ) )
            {
                UInt32 downHemi = System.BitConverter.ToUInt32( chunkSize, 0 );
                SMLogging.LogV("^^^ V [{0},{1}] read incoming header: {2}b...", streamID, streamIsDirect ? "d" : "i", downHemi);

                // Resize download buffer
                if ( chunkData.Length < downHemi )
                {
                    // Sized exactly to this chunk. Later smaller chunks reuse it, which is why
                    // only muxHeader.chunkSize bytes are sent from it.
                    chunkData = new byte[ downHemi ];
                } // if

                // A short body ends the loop the same way a closed pipe does, so the close header
                // below is still sent.
                if ( !stream._DownStream.Read( ref chunkData, 0, (int)downHemi ) )
                {
                    SMLogging.Log("^^^ V [{0},{1}] failed to read {2}b chunk data", streamID, streamIsDirect ? "d" : "i", downHemi);
                    break;
                } // if fail
                
                // Dispatch over medium
                // MUTUAL EXCLUSION - START // MUTUAL EXCLUSION - START //
                _underlyingMediumLock.WaitOne();
                    // First write the muxing header
                    ALMuxedChunkHeader muxHeader;
                    // The header and body are both written while the lock is held, so another
                    // stream's frame cannot land between them on the medium.
                    muxHeader.chunkSize = (int)downHemi;
                    muxHeader.streamID = streamID;
                    int headerSize = Marshal.SizeOf( muxHeader );
                    byte[] headerBytes = _MuxHeaderToByteArray( muxHeader );
                    if ( !_WriteToUnderlyingMedium( headerBytes ) )
                    {
                        // Write failed
                        SMLogging.Log("VVV V [{0},{1}] failed to write mux header to underlying medium", streamID, streamIsDirect ? "d" : "i");
                        _SelfDestruct();
                        // Every exit taken while the lock is held must Set it first, or every
                        // other stream's writer blocks forever.
                        _underlyingMediumLock.Set();
                        return;
                    } // if write failed
                    SMLogging.LogV("VVV V [{0},{1}] wrote mux header: [{2}, {3}]", streamID, streamIsDirect ? "d" : "i", muxHeader.streamID, muxHeader.chunkSize);
                    // Then write the chunk data
                    if ( !_WriteToUnderlyingMedium( chunkData, muxHeader.chunkSize ) )
                    {
                        SMLogging.Log("VVV V [{0},{1}] write failed", streamID, streamIsDirect ? "d" : "i");
                        // Write failed
                        _SelfDestruct();
                        _underlyingMediumLock.Set();
                        return;
                    } // if write failed
                    // Debug
                    SMLogging.LogV("VVV V [{0},{1}] wrote {2}b chunk data", streamID, streamIsDirect ? "d" : "i", muxHeader.chunkSize);
                _underlyingMediumLock.Set();
                // MUTUAL EXCLUSION - END // MUTUAL EXCLUSION - END //

                // Stats
                stream._AddMuxerOverheadBytes((UInt64)Marshal.SizeOf( muxHeader ));
                // Counts the 8-byte header plus the body, so a 3-byte chunk adds 11.
                stream._AddRawBytesWritten((UInt64)( headerSize + muxHeader.chunkSize ));
            } // while

            // The down pipe was closed here: tell the peer, unless the peer closed the stream
            // or the muxer is interrupted
            bool isDownStream;
            // Skipped when the peer closed the stream first, since _ServiceUpstream unregisters it
            // before closing the pipes, and skipped once the muxer is interrupted.
            if ( !_interrupted && _GetStreamWithID( streamID, out isDownStream ) != null )
            {
                // _ServiceDownstream writes to the medium without taking the lock itself, so it
                // must be held here.
                _underlyingMediumLock.WaitOne();
                _ServiceDownstream( stream, 0 );
                _underlyingMediumLock.Set();
            }

            SMLogging.LogV("Service thread for {0} is exiting...", streamID);
        } // _ServiceIncomingStream
        
        // Muxing protocol:  No separate threads act on downstreams
        private void _ServiceDownstream( ALStream stream, UInt32 header )
        {
            // Alias
            uint streamID = stream._StreamID;
            // Callers hold _underlyingMediumLock, so the close header cannot fall between another
            // stream's header and body.
            int bytesRead = 0;
            
            // Debug
            bool streamIsDirect = stream.Mode == ALStreamMode.ALStreamModeDirect;
                
            SMLogging.Log("VVV ^ [{0},{1}] reading for downstream", streamID, streamIsDirect ? "d" : "i");
            
            // If stream is closed
            if (0 == bytesRead)
            {
                // Log
                SMLogging.Log("VVV X [{0},{1}] stream closed locally", streamID, streamIsDirect ? "d" : "i");
                
                // Write mux hdr
                ALMuxedChunkHeader closeMuxHeader;
                // The peer's _ServiceUpstream matches this chunkSize against ALStreamRemoteClose
                // and reads no body after it.
                closeMuxHeader.streamID = streamID;
                closeMuxHeader.chunkSize = (int)ALStreamCommands.ALStreamRemoteClose;
                byte[] headerBytes = _MuxHeaderToByteArray( closeMuxHeader );
                // Write to the underlying medium
                if (!_WriteToUnderlyingMedium(headerBytes))
                {
                    // Write failed
                    SMLogging.Log("VVV X [{0},{1}] failed to close stream", streamID, streamIsDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                } // if fail
                
                // Remove local references
                lock ( _downStreamsByID )
                {
                    // Unregistered only after the close header is written. If the write fails,
                    // _SelfDestruct clears both maps instead.
                    _downStreamsByID.Remove( streamID );
                }
                lock ( _upStreamsByID )
                {
                    _upStreamsByID.Remove( streamID );
                }
                
            } // if stream is closed (bytesRead == 0)
            else if (-1 == bytesRead)
            {
                // EAGAIN
                if (streamIsDirect)
                {
                    SMLogging.Log("EAGAIN");
                    return;
                } // if direct 
                SMLogging.Log("VVV ^ [{0},{1}] failed", streamID, streamIsDirect ? "d" : "i");
                // Stream read failed
                _SelfDestruct();
                return;
            } // if fail (bytesRead == -1)
            else
            {
                /* OBSERVATION
                 * An indirect informer must read the next chunksize from the stream..,..
                 */
                SMLogging.Log("VVV ^ [{0},{1}] read {2}b", streamID, streamIsDirect ? "d" : "i", bytesRead);
                
                // MUXING WRITE  // MUXING WRITE // MUXING WRITE  // MUXING WRITE
                // Write chunk data to underlying medium
                // MUXING WRITE  // MUXING WRITE // MUXING WRITE  // MUXING WRITE
                if ( streamIsDirect )
                {
                    header = (UInt32)bytesRead;
                }
                else
                {
                    // This protocol first writes a chunkSize to the underlying medium, and then writes that many bytes from the socket
                    // Resize our buffer if our provided chunkSize is larger than the current buffer size;  Prevents crash
                    if ( (UInt64)_downBufferSize < header)
                    {
                        int newBufferSize = (int)header * 2; // Double just out of margin of error
                        _downBuffer = new byte[ newBufferSize ];
                        _downBufferSize = newBufferSize;
                        SMLogging.Log("Reallocated downBuffer to {0}", newBufferSize);
                    } // if (chunkSize > _downBufferSize)

                    if ( (_downBuffer = _ReadFromUnderlyingMedium( (int)header )) == null )
                    {
                        SMLogging.Log("VVV ^ [{0},{1}] {2} reading {3} specified by stream header", streamID, streamIsDirect ? "d" : "i", bytesRead, header );
                    } // if fail
                } // if streamIsDirect

                ALMuxedChunkHeader muxHeader;
                muxHeader.chunkSize = (int)header;
                muxHeader.streamID = streamID;
                int headerSize = Marshal.SizeOf( muxHeader );
                byte[] headerBytes = _MuxHeaderToByteArray( muxHeader );
                if ( !_WriteToUnderlyingMedium( headerBytes ) )
                {
                    // Write failed
                    SMLogging.Log("VVV V [{0},{1}] failed to write mux header to underlying medium", streamID, streamIsDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                } // if write failed
                // Debug
                SMLogging.Log("VVV V [{0},{1}] wrote mux header: [{2},{3}]", streamID, streamIsDirect ? "d" : "i", muxHeader.streamID, muxHeader.chunkSize);
                // Write the chunkSize to the underlying medium
                if ( !_WriteToUnderlyingMedium( _downBuffer, muxHeader.chunkSize ) )
                {
                    SMLogging.Log("VVV V [{0},{1}] write failed", streamID, streamIsDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                } // if write failed
                // Debug
                SMLogging.Log("VVV V [{0},{1}] wrote {2}b chunk data", streamID, streamIsDirect ? "d" : "i", muxHeader.chunkSize);
                
                // Stats
                stream._AddMuxerOverheadBytes((UInt64)Marshal.SizeOf( muxHeader ));
                stream._AddRawBytesWritten((UInt64)( headerSize + muxHeader.chunkSize ));
            } // else bytes read > 0
        } // _ServiceDownstream

        /// <summary>
        /// Muxing protocol: essentially the last component of all calls to service(Up|Down)stream()
        /// </summary>
        private void _ObserveUpwardOnce()
        {
            // Alias; must allocate size
            ALMuxedChunkHeader mockHeader;
            // Both fields are assigned so the struct is definitely assigned before it is boxed for
            // Marshal.SizeOf.
            mockHeader.streamID = 0;
            mockHeader.chunkSize = 0;
            // Initialise the next request for reading
            int headerSize = Marshal.SizeOf( mockHeader );
            // Each round starts a fresh header, so offsets left over from the previous header are
            // dropped.
            _headerBufferOffset = 0;

            // Create a buffer to read the piece header, if one is not already allocated
            if ( _headerBuffer == null )
            {
                // Allocated once and reused for every header. Only one header read is outstanding
                // at a time, since the next is armed only after the current chunk is serviced.
                _headerBuffer = new byte[ headerSize ];
            } // if buffer not allocated

            // Call the notification observer
            _securityProvider._Stream().BeginRead( _headerBuffer, 0, headerSize,
                new AsyncCallback( DidReadHeader ), null );

        } // _ObserveUpwardOnce

        // Handle incoming byte notifications
        /// <summary>
        /// Muxing protocol: handle incoming buffer of bytes for a mux stream header
        /// </summary>
        /// <param name="result"></param>
        private void DidReadHeader( IAsyncResult result )
        {
            try
            {
                // Handle the request header arriving; nothing read means the peer has gone
                int bytesRead = _securityProvider._Stream().EndRead( result );
                // A read of zero bytes means the stream has ended, so the muxer is torn down and
                // no new read is armed.
                if ( bytesRead <= 0 )
                {
                    SMLogging.Log("Underlying medium closed");
                    _SelfDestruct();
                    return;
                }
                // Partial reads accumulate here. For example, an 8-byte header arriving as 5 bytes
                // and then 3 gives offsets 5 and then 8.
                _headerBufferOffset += bytesRead;
                
                // Log
                SMLogging.LogV("did read header (piece?): {0}", _headerBufferOffset);

                // Check for partial writes / reads
                if ( _headerBufferOffset < _headerBuffer.Length )
                {
                    // Call the notification observer again with some data missing from our buffer
                    _securityProvider._Stream().BeginRead( _headerBuffer, _headerBufferOffset, _headerBuffer.Length - _headerBufferOffset,
                    new AsyncCallback( DidReadHeader ), null );
                    // Servicing waits until all header bytes are in; a partial header is never
                    // decoded.
                    return; // don't continue in function
                } // if partial write

                // Received complete packet; service
                ALMuxedChunkHeader header = _ByteArrayToMuxHeader( _headerBuffer );
                // This runs inside the try, so an exception from servicing, including from an
                // event subscriber, tears down the muxer.
                _ServiceUpstream( header );
            } // try
            catch ( Exception ex )
            {
                SMLogging.Log("*** Exception in DidReadHeader:\n\n{0}", ex);
                _SelfDestruct();
            }
        } // DidReadHeader
        #endregion Service
        
        #region Helpers
        #region Underlying IO
        /// <summary>
        /// Muxing protocol: 
        /// Stream id initialization
        /// client 0:(2**31)-1; move ahead to ensure no collision.
        /// server (2**31):(2**31)*2
        /// </summary>
        /// <param name="master"></param>
        /// <returns></returns>
        private bool _DoMuxerInitializationAsMaster(bool master)
        {
            if ( master )
            {
                // Master sets range
                _myStreamIDMin = 0;
                // The master takes ids 0 to 2147483647 and offers that maximum to the slave.
                _myStreamIDMax = UInt32.MaxValue / 2;

                // Create the muxing initializer
                ALMuxInitializer initializer = new ALMuxInitializer( UInt32.MaxValue, _myStreamIDMax );
                byte[] initializerBytes = null;
                // The master writes first and then reads, while the slave reads first and then
                // writes. Swapping either order would leave both sides waiting to read.
                if ( !_WriteToUnderlyingMedium( _MuxInitializerToByteArray( initializer ) ) )
                {
                    return false;
                }
                // Read other stream id range
                if ( ( initializerBytes = _ReadFromUnderlyingMedium( Marshal.SizeOf( initializer ) ) ) == null )
                {
                    return false;
                }
                // Unpack the bytes
                initializer = _ByteArrayToMuxInitializer( initializerBytes );
                
                // Error check
                if ( _myStreamIDMax >= initializer.streamIDMax )
                {
                    // The slave must start above the master's maximum; a reply of 2147483647 or
                    // less would overlap the master's range.
                    SMLogging.Log("Muxer initialization error: slave claimed {0} vs. our max {1}",
                        initializer.streamIDMax, _myStreamIDMax);
                    return false;
                } // if error check
                SMLogging.Log("Muxer initialized as master: streams {0}-{1}, Slave took {2}-{3}", _myStreamIDMin, _myStreamIDMax, initializer.streamIDMax, UInt32.MaxValue);
            } // if master
            else
            {                
                // Read master's range
                ALMuxInitializer initializer = new ALMuxInitializer();
                byte[] initializerBytes;
                // This blocks until the master's initializer has fully arrived.
                if ( ( initializerBytes = _ReadFromUnderlyingMedium( Marshal.SizeOf( initializer ) ) ) == null )
                {
                    return false;
                } // if read failed
                initializer = _ByteArrayToMuxInitializer( initializerBytes );

                // Error check
                if ( UInt32.MaxValue == initializer.streamIDMax )
                {
                    // The addition of one below would wrap UInt32.MaxValue to 0 in unchecked
                    // arithmetic, which would hand the slave the master's range.
                    SMLogging.Log("Muxer initialization error: master claimed all the stream ids");
                    return false;
                } // error check

                // Check the id range provided by the master and choose an ideal range that doesn't collide with it
                UInt32 masterStreamIDMax = initializer.streamIDMax;
                // Move forward in client streams to ensure clash doesn't occur with server
                initializer.streamIDMax = initializer.streamIDMax + 1;

                // Write back the accepted range so the server can evaluate the client's range definition
                if ( !_WriteToUnderlyingMedium( _MuxInitializerToByteArray( initializer ) ) )
                {
                    return false;
                } // if write failed

                // Save range
                _myStreamIDMin = initializer.streamIDMax;
                // For example, with a master maximum of 2147483647 the slave takes 2147483648 to
                // 4294967295.
                _myStreamIDMax = UInt32.MaxValue;
                SMLogging.Log("Muxer initialized as slave: master {0}-{1} slave took {2}-{3}", 0, masterStreamIDMax, _myStreamIDMin, _myStreamIDMax);
            } // else slave

            // Initialize the next stream
            _myStreamIDNext = _myStreamIDMin;

            // Release the lock
            _underlyingMediumLock.Set();
            // The write lock starts unsignalled and is first set just above, only after a
            // successful handshake. When the handshake fails it stays closed, and stream writers
            // block.
            return true;
        } // _DoMuxerInitializationAsMaster
            
        #endregion Underlying IO
        
        #region Marshalling
        /// <summary>
        /// Copies the struct's marshalled bytes out through unmanaged memory, which is freed before
        /// returning.
        /// </summary>
        private byte[] _MuxInitializerToByteArray( ALMuxInitializer initializer )
        {
            // Marshal.StructureToPtr
            int structSize = Marshal.SizeOf( initializer );
            byte[] bArray = new byte[structSize];

            IntPtr pStructure = Marshal.AllocHGlobal( structSize );
            Marshal.StructureToPtr( initializer, pStructure, true );
            Marshal.Copy( pStructure, bArray, 0, structSize );
            Marshal.FreeHGlobal( pStructure );

            return bArray;
        } // _MuxInitializerToByteArray

        /// <summary>
        /// bytes must hold at least Marshal.SizeOf bytes; only that many are read from the front.
        /// </summary>
        private ALMuxInitializer _ByteArrayToMuxInitializer( byte[] bytes )
        {
            ALMuxInitializer initializer = new ALMuxInitializer();
            int structSize = Marshal.SizeOf( initializer );
            IntPtr pStructure = Marshal.AllocHGlobal( structSize );

            Marshal.Copy( bytes, 0, pStructure, structSize );

            initializer = (ALMuxInitializer)
                Marshal.PtrToStructure( pStructure, initializer.GetType() );

            Marshal.FreeHGlobal( pStructure );
            return initializer;            
        } // _ByteArrayToMuxInitializer

        private byte[] _MuxHeaderToByteArray( ALMuxedChunkHeader header )
        {
            // Marshal.StructureToPtr
            int structSize = Marshal.SizeOf( header );
            byte[] bArray = new byte[structSize];

            IntPtr pStructure = Marshal.AllocHGlobal( structSize );
            Marshal.StructureToPtr( header, pStructure, true );
            Marshal.Copy( pStructure, bArray, 0, structSize );
            Marshal.FreeHGlobal( pStructure );

            return bArray;
        } // _MuxHeaderToByteArray

        /// <summary>
        /// Same precondition: only the first 8 bytes of bytes are decoded.
        /// </summary>
        private ALMuxedChunkHeader _ByteArrayToMuxHeader( byte[] bytes )
        {
            ALMuxedChunkHeader initializer = new ALMuxedChunkHeader();
            int structSize = Marshal.SizeOf( initializer );
            IntPtr pStructure = Marshal.AllocHGlobal( structSize );

            Marshal.Copy( bytes, 0, pStructure, structSize );

            initializer = (ALMuxedChunkHeader)
                Marshal.PtrToStructure( pStructure, initializer.GetType() );

            Marshal.FreeHGlobal( pStructure );
            return initializer;
        } // _ByteArrayToMuxHeader
        #endregion Marshalling

        #region IO
        // OBSERVATION; these are naive calls
        private bool _WriteToUnderlyingMedium( byte[] bytes )
        {
            // Sends the whole array.
            return _WriteToUnderlyingMedium( bytes, bytes.Length );
        } // _WriteToUnderlyingMedium
        
        // Helper function
        private bool _WriteToUnderlyingMedium( byte[] bytes, int length )
        {
            // Sends only the first length bytes, which lets a buffer larger than the chunk be
            // passed.
            return _securityProvider.WriteData( ref bytes, length );
        } // _WriteToUnderlyingMedium

        // Helper function
        private byte[] _ReadFromUnderlyingMedium( int length )
        {
            // A new array is made on every call, so callers may keep it. A failed read yields null
            // rather than a partial buffer.
            byte[] bytes = new byte[length];
            if ( _securityProvider.ReadData( ref bytes, length ) )
            {
                return bytes;
            } // if read succeeded
            
            // Return null if read failed
            return null;
        } // _ReadFromUnderlyingMedium
        #endregion IO
        #endregion Helpers
        
        #region Facades
        // Helper
        private ALStream _GetStreamWithID( uint streamID, out bool isDownward )
        {
            ALStream stream = null;
            isDownward = false; // this is an up stream
            // Locally created streams are looked up first, then the peer's. The two locks are
            // never held at the same time.
            lock ( _downStreamsByID )
            {
                if ( _downStreamsByID.ContainsKey( streamID ) )
                {
                    stream = _downStreamsByID[ streamID ];
                }
            } // lock downStreams
            if ( stream != null ) // this is a downstream
            {
                // true means the stream was created locally; false covers both a peer stream and
                // no stream at all.
                isDownward = true;
            }
            else // Check upstreams
            {
                lock ( _upStreamsByID )
                {
                    if ( _upStreamsByID.ContainsKey( streamID ) )
                    {
                        stream = _upStreamsByID[ streamID ];
                    }
                } // lock upStreams
            }
            return stream;
        } // _GetStreamWithID
        #endregion Facades
        
    } // ALStreamMuxer
    #endregion Internal Muxer Class
    
    #region Enums
    public enum ALStreamMode
    {
        ALStreamModeIndirect = 0,
        ALStreamModeDirect
    } // ALStreamMode
    
    public enum ALSecurityRole
    {
        ALSecurityRoleServer = 0,
        ALSecurityRoleClient
    } // ALSecurityRole
    #endregion Enums
} // namespace AutoLoader
