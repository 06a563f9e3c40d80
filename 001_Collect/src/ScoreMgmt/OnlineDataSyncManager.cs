using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace ScoreMgmt
{
	/// <summary>
	/// Once started for a gamer, it looks for a session of its version hosted by another manager and
	/// joins it, or hosts one and waits for a peer. With a peer, both send every round of their
	/// target, then an end packet; when both ends are in, the sync ends, the session is left and
	/// the manager looks again later.
	/// </summary>
	public class OnlineDataSyncManager : GameComponent
	{
		/// <summary>
		/// NONE: stopped or resting; FIND: looking for or waiting for a peer; PROCESS: syncing.
		/// </summary>
		public enum Action { NONE, FIND, PROCESS }

		/// <summary>
		/// INVALID: no sync running; SEND: sending rounds; WAIT_FOR_END: all sent, waiting for the peer's end.
		/// </summary>
		public enum State { INVALID, SEND, WAIT_FOR_END }

		public enum Mode { NEITHER, SERVER, CLIENT }

		private enum Packet : byte { RECORDS, END }

		private const int RecordsPerUpdate = 100;
		private static readonly TimeSpan RestTime = TimeSpan.FromMinutes(2);
		private static readonly Random random = new Random();

		private readonly int version;
		private readonly PacketWriter writer = new PacketWriter();
		private readonly PacketReader reader = new PacketReader();
		private IOnlineSyncTarget target;
		private NetworkSession session;
		private TimeSpan waitTime;
		private int round;
		private bool peerDone;

		public SignedInGamer HostGamer { get; private set; }
		public Action MyAction { get; private set; }
		public State MyState { get; private set; }
		public Mode MyMode { get; private set; }

		public OnlineDataSyncManager(int version, Game game) : base(game)
		{
			this.version = version;
			Enabled = false;
		}

		/// <summary>
		/// Enables the manager for the gamer; its next update looks for a peer.
		/// </summary>
		public void start(SignedInGamer hostGamer, IOnlineSyncTarget target)
		{
			HostGamer = hostGamer;
			this.target = target;
			waitTime = TimeSpan.Zero;
			Enabled = true;
		}

		/// <summary>
		/// Leaves any session, disables the manager and calls after. A sync cut short still ends
		/// (so what was merged is kept) unless the game is exiting.
		/// </summary>
		public void stop(AfterStopDelegate after, bool gameExiting)
		{
			if (MyAction == Action.PROCESS && !gameExiting)
				target.endSynchronization();
			leave();
			Enabled = false;
			if (after != null)
				after();
		}

		public override void Update(GameTime gameTime)
		{
			if (session == null)
			{
				if ((waitTime -= gameTime.ElapsedGameTime) <= TimeSpan.Zero)
					findOrHost();
				return;
			}
			if (MyAction != Action.PROCESS && session.RemoteGamers.Count > 0)
				beginSync();
			receive();
			if (MyAction == Action.PROCESS)
			{
				if (MyState == State.SEND)
					sendRecords();
				// A peer that left before its end packet ends the sync as well.
				if (MyState == State.WAIT_FOR_END && peerDone || session.RemoteGamers.Count == 0)
				{
					target.endSynchronization();
					leave();
					waitTime = RestTime;
				}
			}
			else if ((waitTime -= gameTime.ElapsedGameTime) <= TimeSpan.Zero)
				leave(); // no peer came: look again on the next update
		}

		/// <summary>
		/// Sends one record that write puts in the packet, when a peer is in the session.
		/// </summary>
		internal void sendRecord(System.Action<PacketWriter> write)
		{
			if (session == null || session.RemoteGamers.Count == 0)
				return;
			writer.Write((byte)Packet.RECORDS);
			write(writer);
			session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// Joins a session of this version with room for the host gamer, or hosts one and waits a
		/// random 10-20 seconds for a peer, so two managers that both host stop at different times.
		/// </summary>
		private void findOrHost()
		{
			if (HostGamer == null || !HostGamer.IsSignedInToLive)
			{
				waitTime = RestTime;
				return;
			}
			MyAction = Action.FIND;
			SignedInGamer[] locals = { HostGamer };
			NetworkSessionProperties properties = new NetworkSessionProperties();
			properties[0] = version;
			using (AvailableNetworkSessionCollection found = NetworkSession.Find(NetworkSessionType.PlayerMatch, locals, properties))
				if (found.Count > 0)
				{
					session = NetworkSession.Join(found[0]);
					MyMode = Mode.CLIENT;
					return;
				}
			session = NetworkSession.Create(NetworkSessionType.PlayerMatch, locals, 2, 0, properties);
			MyMode = Mode.SERVER;
			waitTime = TimeSpan.FromSeconds(10 + random.Next(10));
		}

		private void beginSync()
		{
			MyAction = Action.PROCESS;
			MyState = State.SEND;
			peerDone = false;
			round = 0;
			target.startSynchronization();
			target.prepareForSending(round);
		}

		/// <summary>
		/// Reads every packet in: records go to the target, an end packet marks the peer done.
		/// </summary>
		private void receive()
		{
			LocalNetworkGamer me = session.LocalGamers[0];
			NetworkGamer sender;
			while (me.IsDataAvailable)
			{
				me.ReceiveData(reader, out sender);
				if (reader.ReadByte() == (byte)Packet.END)
					peerDone = true;
				else
					while (reader.Position < reader.Length)
						target.readTransferRecord(reader);
			}
		}

		/// <summary>
		/// Sends up to RecordsPerUpdate records in one packet, moving through the rounds; after the
		/// last round it sends the end packet.
		/// </summary>
		private void sendRecords()
		{
			LocalNetworkGamer me = session.LocalGamers[0];
			writer.Write((byte)Packet.RECORDS);
			for (int sent = 0; sent < RecordsPerUpdate; )
			{
				if (target.writeTransferRecord(writer))
					sent++;
				else if (++round < target.synchronizationRounds())
					target.prepareForSending(round);
				else
				{
					MyState = State.WAIT_FOR_END;
					break;
				}
			}
			me.SendData(writer, SendDataOptions.ReliableInOrder);
			if (MyState == State.WAIT_FOR_END)
			{
				writer.Write((byte)Packet.END);
				me.SendData(writer, SendDataOptions.ReliableInOrder);
			}
		}

		private void leave()
		{
			if (session != null)
				session.Dispose();
			session = null;
			MyAction = Action.NONE;
			MyState = State.INVALID;
			MyMode = Mode.NEITHER;
		}
	}
}
