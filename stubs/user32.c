/* Stand-in for Windows' user32 over X11: the nine functions that Form1 calls, with the
   signatures it declares, on the display named by DISPLAY. A window handle is an X window id.
   An X window has no Windows icon handle, and a Mono icon handle is a pointer that does not fit
   the int that Form1 takes, so GetClassLong and SendMessage answer 0 and Form1 shows its stock
   SystemIcons.WinLogo. Built by M2Switch.csproj into libuser32.so beside M2Switch.exe. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <string.h>

#define WS_VISIBLE 0x10000000
#define WS_EX_TOOLWINDOW 0x00000080
#define GW_OWNER 4
#define GWL_STYLE -16
#define GWL_EXSTYLE -20

typedef int (*EnumWindowCallback)(int winHwnd, int lParam);

static Display *dpy;
static XErrorHandler previous;

/* A window that is gone by the time it is asked about answers 0, as user32 does. */
static int ignore(Display *display, XErrorEvent *error)
{
  return display == dpy ? 0 : previous(display, error);
}

static Display *display(void)
{
  if (!dpy)
  {
    dpy = XOpenDisplay(NULL);
    previous = XSetErrorHandler(ignore);
  }
  return dpy;
}

static unsigned char *property(int hwnd, const char *name, unsigned long *count)
{
  Atom type;
  int format;
  unsigned long after;
  unsigned char *data = NULL;
  *count = 0;
  XGetWindowProperty(display(), hwnd, XInternAtom(dpy, name, False), 0, 4096, False,
    AnyPropertyType, &type, &format, count, &after, &data);
  return data;
}

int EnumWindows(EnumWindowCallback lpEnumFunc, int lParam)
{
  unsigned long count, i;
  Window *windows = (Window *)property(DefaultRootWindow(display()), "_NET_CLIENT_LIST", &count);
  for (i = 0; i < count && lpEnumFunc((int)windows[i], lParam); i++)
    ;
  if (windows)
    XFree(windows);
  return 1;
}

int IsIconic(int hwnd)
{
  unsigned long count;
  long *state = (long *)property(hwnd, "WM_STATE", &count);
  int iconic = count && state[0] == IconicState;
  if (state)
    XFree(state);
  return iconic;
}

int GetWindowLong(int hwnd, int index)
{
  XWindowAttributes attributes;
  unsigned long count, i;
  Atom *types, utility;
  int style = 0;
  if (index == GWL_STYLE)
  {
    if ((XGetWindowAttributes(display(), hwnd, &attributes) && attributes.map_state == IsViewable) || IsIconic(hwnd))
      style = WS_VISIBLE;
  }
  else if (index == GWL_EXSTYLE)
  {
    types = (Atom *)property(hwnd, "_NET_WM_WINDOW_TYPE", &count);
    utility = XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_UTILITY", False);
    for (i = 0; i < count; i++)
      if (types[i] == utility)
        style = WS_EX_TOOLWINDOW;
    if (types)
      XFree(types);
  }
  return style;
}

int GetWindow(int Target, int Cmd)
{
  Window owner = 0;
  if (Cmd == GW_OWNER)
    XGetTransientForHint(display(), Target, &owner);
  return (int)owner;
}

int GetWindowText(int hwnd, char *sText, int cch)
{
  unsigned long count;
  char *title = (char *)property(hwnd, "_NET_WM_NAME", &count);
  if (!title)
    title = (char *)property(hwnd, "WM_NAME", &count);
  if (count > (unsigned long)cch - 1)
    count = cch - 1;
  if (title)
  {
    memcpy(sText, title, count);
    XFree(title);
  }
  sText[count] = 0;
  return (int)count;
}

int GetClassLong(int hwnd, int index)
{
  return 0;
}

int SendMessage(int hwnd, int wMsg, int wParam, void *lParam)
{
  return 0;
}

int OpenIcon(int hwnd)
{
  XMapRaised(display(), hwnd);
  XFlush(dpy);
  return 1;
}

int SetForegroundWindow(int hwnd)
{
  XEvent event;
  memset(&event, 0, sizeof event);
  event.xclient.type = ClientMessage;
  event.xclient.window = hwnd;
  event.xclient.message_type = XInternAtom(display(), "_NET_ACTIVE_WINDOW", False);
  event.xclient.format = 32;
  event.xclient.data.l[0] = 2;
  event.xclient.data.l[1] = CurrentTime;
  XSendEvent(dpy, DefaultRootWindow(dpy), False, SubstructureRedirectMask | SubstructureNotifyMask, &event);
  XFlush(dpy);
  return 1;
}
