/* Stand-in for the user32.dll functions of the message-box caption hook. Under Mono a message box
   is a managed form, so no hook is installed and the captions stay as they are. */
#include <stdint.h>

int32_t SetWindowsHookEx(int32_t idHook, void *proc, void *hInstance, int32_t threadId)
{
	return 0;
}

int32_t CallNextHookEx(int32_t idHook, int32_t nCode, void *wParam, void *lParam)
{
	return 0;
}

int UnhookWindowsHookEx(int32_t idHook)
{
	return 1;
}

int SetDlgItemText(void *hWnd, int32_t id, const char *text)
{
	return 0;
}
