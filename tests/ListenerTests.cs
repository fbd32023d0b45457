/*
 * Tests for the SendXML form's socket listener, run in the shared "SendXML" collection with one
 * Fixture. Each test sends a line through Fixture.Ask and checks the reply: card lookups after
 * signing in as Fixture.User, "Wait" after a refused sign-in, and the echo replies of
 * listenerThread run on its own thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SendXML.Tests
{
    [Collection("SendXML")]
    public class ListenerTests
    {
        readonly Fixture fixture;

        public ListenerTests(Fixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Health_check_then_card_lookups_one_per_connection()
        {
            // The first record gives no date and the second gives 19900215; the replies below
            // expect 19800101 for the first.
            Fixture.ClaimFile(Bientoancuc.patchgoi, "cards.xml", Fixture.TongHop("L1", "GD4797900000301", "Hoàng Văn L"), Fixture.TongHop("L2", "HN2797900000302", "Đặng Thị M", "19900215"));
            Fixture.Call(fixture.Form, "timer1_Tick");
            fixture.WithSendXML(Fixture.User, () =>
            {
                // A known card is answered as card|name|date|1|79001.
                Assert.Equal("OK", Fixture.Ask("checkserver"));
                Assert.Equal("GD4797900000301|Hoàng Văn L|19800101|1|79001", Fixture.Ask("GD4797900000301"));
                // The trailing CRLF must not change the lookup: the reply matches the bare card
                // number.
                Assert.Equal("HN2797900000302|Đặng Thị M|19900215|1|79001", Fixture.Ask("HN2797900000302\r\n"));
                // A card that the portal doesn't know gets no reply, and the listener goes on.
                Assert.Equal("", Fixture.Ask("GD4797900000399"));
                Assert.Equal("OK", Fixture.Ask("checkserver"));
            });
        }

        [Fact]
        public void A_refused_sign_in_answers_Wait()
        {
            // The portal holds no password for another facility, so its sign-in is refused.
            fixture.WithSendXML("79002khac", () =>
            {
                // After a refused sign-in, both the health check and a card lookup answer Wait.
                Assert.Equal("Wait", Fixture.Ask("checkserver"));
                Assert.Equal("Wait", Fixture.Ask("GD4797900000301"));
            });
        }

        [Fact]
        public void Echo_listener_answers_each_connection()
        {
            // The thread is a background thread, so the endless listener can't keep the test
            // process alive.
            Thread listener = new Thread(fixture.Form.listenerThread) { IsBackground = true };
            listener.Start();
            try
            {
                string first = null;
                // The listener may not be bound yet. For i from 0 to 49, a SocketException waits
                // 100 ms and retries, about 5 seconds in all; at i = 50 the filter fails and the
                // exception fails the test.
                for (int i = 0; first == null; i++)
                {
                    try
                    {
                        first = Fixture.Ask("ping");
                    }
                    catch (SocketException) when (i < 50)
                    {
                        Thread.Sleep(100);
                    }
                }
                Assert.Equal("Server has recieve: ping", first);
                Assert.Equal("Server has recieve: pong", Fixture.Ask("pong"));
            }
            finally
            {
                // listenerThread never returns: end it and let its listener go, so that port 9999
                // is free for SendXML again.
                listener.Abort();
                listener.Join();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
