using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace LocalNetworkService
{
    // Lets devices find the master: each datagram on the discovery port is answered, to its sender only,
    // with the master's device name; the asker learns the master's address from the answer.
    public class LocalDiscovery : MonoBehaviour
    {
        private const int Port = 11000;
        private UdpClient _udp;

        public void StartMaster()
        {
            // Binds UDP port 11000 on every local address.
            _udp = new UdpClient(Port);
            byte[] answer = Encoding.UTF8.GetBytes(SystemInfo.deviceName);
            // The thread keeps its own socket, so the check in its catch can tell whether that
            // socket is still the current one.
            UdpClient udp = _udp;
            Thread answerThread = new Thread(() => AnswerRequests(udp, answer));
            answerThread.IsBackground = true;
            answerThread.Start();
        }

        private void AnswerRequests(UdpClient udp, byte[] answer)
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    // The request's content is ignored; any datagram gets the answer.
                    udp.Receive(ref sender);
                    udp.Send(answer, answer.Length, sender);
                }
            }
            catch (Exception e)
            {
                // Stop closes the socket, which makes Receive throw; that is logged only while
                // this socket is still current.
                if (_udp == udp) Debug.LogError($"[LocalDiscovery] Error: {e.Message}");
            }
        }

        public void Stop()
        {
            _udp?.Close();
            _udp = null;
        }
    }
}
