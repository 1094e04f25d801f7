#!/usr/bin/env python3
"""Writes src/AssemblyResources/MultipleResource.resx from MultipleResource.Designer.cs: each
string entry takes the value its doc comment names, the entries whose comment names none get plain
text (below), and the images are blank PNGs of the size the controls show them at. Run it again
after an entry is added to the Designer file."""
import base64, html, os, re, struct, zlib
from xml.sax.saxutils import escape

here = os.path.dirname(os.path.abspath(__file__))
src = os.path.join(here, 'src', 'AssemblyResources')

# Entries whose doc comment gives no value: text from their names and callers.
PLAIN = {
	'ConversionSuccessFormat': "Virtual machine '{0}' has been converted.",
	'ConvertWizardSelectSourceAddress': 'IP address/Name:',
	'ConvertWizardSelectSourceDescription': 'This wizard will automatically convert virtual machine hosted on VMware infrastructure to virtual machine that is compatible with Microsoft virtualization and deploy it to Hyper-V host.',
	'ConvertWizardSelectSourceError': 'Cannot connect to the VMware host. Check the address, user name and password.',
	'ConvertWizardSelectSourceHeader': 'Select source',
	'ConvertWizardSelectSourcePassword': 'Password:',
	'ConvertWizardSelectSourcePrompt': 'To select virtual machine directly from VMware host, enter IP address or host name. To browse multiple hosts and select virtual machine, enter the IP address or name of vCenter Server.',
	'ConvertWizardSelectSourceUserName': 'User Name:',
	'ConvertWizardSelectSourceUseWindowsSessionCredentials': 'Use Windows session credentials',
	'ConvertWizardSelectVMAvailableHosts': 'Available hosts:',
	# The callers pass the machine's name and the errors: the text gets their places.
	'ErrorConversionFailedFormat': "Conversion of '{0}' failed: {1} Please see log files for information.",
}
# Entries only the Resource class has.
EXTRA_STRINGS = {'BannersClick': 'Click the banner to open its page in the browser.'}
# Images: (width, height, RGBA colour); the rest are 16x16 transparent.
SIZES = {
	'_5_Logo': (32, 32, (0, 0, 0, 0)), 'arrow_right': (8, 10, (0xFF, 0x53, 0x00, 255)),
	'large_loading': (32, 32, (0, 0, 0, 0)),
	'banner_ZenbevelCloudManager': (155, 488, (17, 33, 70, 255)),
	'banner_ZenbevelCloudSecurity': (155, 488, (7, 19, 47, 255)),
	'product_name': (345, 37, (0, 0, 0, 0)),
}

def png(w, h, rgba):
	raw = b''.join(b'\x00' + bytes(rgba) * w for _ in range(h))
	def chunk(t, d):
		return struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d) & 0xffffffff)
	return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 6, 0, 0, 0))
		+ chunk(b'IDAT', zlib.compress(raw, 9)) + chunk(b'IEND', b''))

def ico(w=32, h=32):
	# One 32-bit BMP image (Mono reads no PNG icons): pixels, then the AND mask.
	pixels = b'\x00\x00\x00\x00' * w * h
	mask = b'\x00' * (((w + 31) // 32) * 4 * h)
	img = struct.pack('<IiiHHIIiiII', 40, w, h * 2, 1, 32, 0, len(pixels) + len(mask), 0, 0, 0, 0) + pixels + mask
	return struct.pack('<HHH', 0, 1, 1) + struct.pack('<BBBBHHII', w, h, 0, 0, 1, 32, len(img), 22) + img

designer = open(os.path.join(src, 'MultipleResource.Designer.cs'), encoding='utf-8-sig').read()
entries = []
for m in re.finditer(r'<summary>((?:(?!<summary>).)*?)</summary>\s*internal static (\S+) (\w+) \{', designer, re.S):
	doc, kind, name = m.groups()
	if name in ('ResourceManager', 'Culture'):
		continue
	doc = ' '.join(l.strip().lstrip('/').strip() for l in doc.splitlines() if l.strip().lstrip('/').strip())
	if kind == 'string':
		if name in PLAIN:
			value = PLAIN[name]
		else:
			v = re.match(r'Looks up a localized string similar to (.*)\.$', doc, re.S)
			if not v:
				raise SystemExit('no value for ' + name)
			value = html.unescape(v.group(1))
		entries.append(('string', name, value))
	else:
		entries.append(('image', name, None))
for name, value in EXTRA_STRINGS.items():
	entries.append(('string', name, value))
for name in ('banner_ZenbevelCloudManager', 'banner_ZenbevelCloudSecurity', 'product_name'):
	entries.append(('image', name, None))
entries.append(('icon', 'WindowIcon', None))

out = ['<?xml version="1.0" encoding="utf-8"?>', '<root>',
	'  <resheader name="resmimetype"><value>text/microsoft-resx</value></resheader>',
	'  <resheader name="version"><value>2.0</value></resheader>',
	'  <resheader name="reader"><value>System.Resources.ResXResourceReader, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>',
	'  <resheader name="writer"><value>System.Resources.ResXResourceWriter, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>',
	'  <assembly alias="System.Drawing" name="System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a" />']
for kind, name, value in entries:
	if kind == 'string':
		out.append('  <data name="%s" xml:space="preserve"><value>%s</value></data>' % (name, escape(value)))
	else:
		data = ico() if kind == 'icon' else png(*SIZES.get(name, (16, 16, (0, 0, 0, 0))))
		out.append('  <data name="%s" type="System.Drawing.%s, System.Drawing" mimetype="application/x-microsoft.net.object.bytearray.base64"><value>%s</value></data>'
			% (name, 'Icon' if kind == 'icon' else 'Bitmap', base64.b64encode(data).decode()))
out.append('</root>')
open(os.path.join(src, 'MultipleResource.resx'), 'w', encoding='utf-8').write('\n'.join(out) + '\n')
print(len(entries), 'entries')
