# The mail catcher's handler (start.sh): aiosmtpd's Mailbox, accepting any login. Mono's SmtpClient can't send
# without credentials (UseDefaultCredentials = true throws), so the site logs in over STARTTLS.
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult


class AnyLogin(Mailbox):
    async def auth_LOGIN(self, server, args):
        if len(args) == 1:
            await server.challenge_auth("VXNlcm5hbWU6")
        await server.challenge_auth("UGFzc3dvcmQ6")
        return AuthResult(success=True)

    async def auth_PLAIN(self, server, args):
        if len(args) == 1:
            await server.challenge_auth("")
        return AuthResult(success=True)
