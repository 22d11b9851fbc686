/* Stand-in for the Windows socket library: sockets here need no start-up or clean-up. */
int WSAStartup(unsigned short Version, void *Data)
{
	return 0;
}

int WSACleanup(void)
{
	return 0;
}
