# KitchenDisplaySystem: texts of the cash register side, English.

plbtn-qr = { $plugin }: QR code for kitchen screens
plbtn-ip = { $plugin }: IP addresses
window-ip-title = Kitchen screen addresses
window-qr-title = { $plugin }: connect a screen
window-qr-close = Close
notification-port-access-denied = { $plugin }: no permission to open port { $port }. Run { $script } as administrator once; the port opens within 5 seconds.
notification-port-busy = { $plugin }: port { $port } is used by another program. Close it or change the port and allow the new one with { $script }.
