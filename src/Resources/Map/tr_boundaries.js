// Türkiye il/ilçe sınırları: birkaç ilçe için basitleştirilmiş, yaklaşık poligonlar (tüm ülke değil).
// Biçim: districts dizisi; her öğe city, district, bbox [minLon, minLat, maxLon, maxLat] ve
// geometry (Polygon veya MultiPolygon, [lon, lat] sırasıyla) alanlarını taşır.
// TurkishBoundaryService ilk süslü parantezden son süslü paranteze kadar olan kısmı JSON olarak okur;
// bu yüzden bu dosyada JSON dışında süslü parantez kullanılmaz. geo_map.html aynı veriyi çizer.
window.TR_BOUNDARIES = {
  "districts": [
    {"city":"İSTANBUL","district":"KADIKÖY","bbox":[29.018,40.95,29.115,41.012],"geometry":{"type":"Polygon","coordinates":[[[29.018,40.985],[29.03,40.975],[29.06,40.965],[29.095,40.95],[29.115,40.962],[29.1,40.985],[29.075,41.005],[29.045,41.012],[29.025,41.005],[29.018,40.985]]]}},
    {"city":"İSTANBUL","district":"ÜSKÜDAR","bbox":[29.005,41.005,29.1,41.085],"geometry":{"type":"Polygon","coordinates":[[[29.005,41.015],[29.025,41.005],[29.045,41.012],[29.075,41.005],[29.1,41.02],[29.09,41.06],[29.065,41.075],[29.045,41.085],[29.03,41.06],[29.012,41.04],[29.005,41.015]]]}},
    {"city":"İSTANBUL","district":"BEŞİKTAŞ","bbox":[28.99,41.038,29.045,41.095],"geometry":{"type":"Polygon","coordinates":[[[28.99,41.045],[29.005,41.038],[29.02,41.05],[29.035,41.075],[29.045,41.09],[29.02,41.095],[29.0,41.085],[28.99,41.065],[28.99,41.045]]]}},
    {"city":"ANKARA","district":"ÇANKAYA","bbox":[32.74,39.76,32.95,39.945],"geometry":{"type":"Polygon","coordinates":[[[32.76,39.93],[32.85,39.945],[32.9,39.935],[32.95,39.9],[32.93,39.8],[32.86,39.76],[32.78,39.8],[32.74,39.87],[32.76,39.93]]]}},
    {"city":"ANKARA","district":"KEÇİÖREN","bbox":[32.79,39.965,32.91,40.06],"geometry":{"type":"Polygon","coordinates":[[[32.8,39.975],[32.85,39.965],[32.9,39.975],[32.91,40.02],[32.87,40.06],[32.82,40.05],[32.79,40.01],[32.8,39.975]]]}},
    {"city":"İZMİR","district":"KONAK","bbox":[27.08,38.375,27.19,38.44],"geometry":{"type":"Polygon","coordinates":[[[27.08,38.42],[27.1,38.4],[27.13,38.375],[27.17,38.38],[27.19,38.41],[27.17,38.44],[27.14,38.44],[27.1,38.435],[27.08,38.42]]]}},
    {"city":"İZMİR","district":"BORNOVA","bbox":[27.17,38.41,27.32,38.52],"geometry":{"type":"Polygon","coordinates":[[[27.17,38.44],[27.19,38.41],[27.24,38.43],[27.3,38.45],[27.32,38.49],[27.27,38.52],[27.21,38.51],[27.18,38.48],[27.17,38.44]]]}}
  ]
};
