#!/usr/bin/python3
# Stand-in für das Pipetten-Backend von xdg-desktop-portal (org.freedesktop.impl.portal.Screenshot, nur PickColor):
# auf Debian bedient kein Backend PickColor ohne vollen Desktop. Dieses antwortet mit der Farbe des Bildschirmpixels
# unter dem Zeiger, gelesen von der X-Anzeige in DISPLAY. Das echte Portal findet es über pipette.portal
# (siehe README). Braucht python3-dbus, python3-gi und python3-xlib; läuft am Sitzungsbus, bis dieser endet.
import dbus
import dbus.service
from dbus.mainloop.glib import DBusGMainLoop
from gi.repository import GLib
from Xlib import X, display

NAME = "org.freedesktop.impl.portal.desktop.wellavik"


class Pipette(dbus.service.Object):
    @dbus.service.method("org.freedesktop.impl.portal.Screenshot", in_signature="ossa{sv}", out_signature="ua{sv}")
    def PickColor(self, anfrage, anwendung, eltern, optionen):
        d = display.Display()
        try:
            wurzel = d.screen().root
            zeiger = wurzel.query_pointer()
            bild = wurzel.get_image(zeiger.root_x, zeiger.root_y, 1, 1, X.ZPixmap, 0xFFFFFFFF)
            # Ein Pixel zu 32 Bit in der Bytefolge der Anzeige: blau, grün, rot, frei (LSBFirst) oder umgekehrt.
            b, g, r = bild.data[0], bild.data[1], bild.data[2]
            if d.display.info.image_byte_order != X.LSBFirst:
                r, g, b = bild.data[1], bild.data[2], bild.data[3]
        finally:
            d.close()
        farbe = dbus.Struct((r / 255.0, g / 255.0, b / 255.0), signature="ddd")
        return dbus.UInt32(0), dbus.Dictionary({"color": farbe}, signature="sv")


DBusGMainLoop(set_as_default=True)
bus = dbus.SessionBus()
Pipette(bus, "/org/freedesktop/portal/desktop")
name = dbus.service.BusName(NAME, bus, do_not_queue=True)
schleife = GLib.MainLoop()
bus.call_on_disconnection(lambda _: schleife.quit())
schleife.run()
